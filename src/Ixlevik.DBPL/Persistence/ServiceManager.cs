/*
 * Wraps an NHibernate session factory and runs loads, saves, deletes, counts, paged lists and
 * collection access. Transactions are tracked per calling thread in a synchronized map from the
 * thread to a context holding one open session and a nesting counter. BeginTransaction opens a
 * transaction or nests inside one, Commit commits only at the outermost level, and Rollback ends
 * the whole context. Each data method gets its session from GetSession, which reuses the thread's
 * transaction session, opens a new one for reads, or throws for writes outside a transaction. When
 * logical deletion is on, objects are flagged instead of removed, and default queries filter on
 * the flag.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using NHibernate;

namespace Ixlevik.DBPL.Persistence
{
	/// <summary>
	/// 处理数据库请求
	/// </summary>
	internal class ServiceManager : IServiceManager
	{
		private ISessionFactory factory = null;
		private NHibernate.Cfg.Configuration config = null;
		/// <summary>
		/// Keys are thread objects and values are TransactionContext instances. Each thread reads
		/// and writes only its own entry.
		/// </summary>
		private Hashtable transactionMap = null;
		/// <summary>
		/// This is static, so one setting is shared by every ServiceManager instance.
		/// </summary>
		private static bool useLogicDelete = false;

		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="configuration">database configuration</param>
		internal ServiceManager(NHibernate.Cfg.Configuration configuration)
		{
			try 
			{
				transactionMap = Hashtable.Synchronized(new Hashtable());
				config = configuration;
				// A failure is traced and rethrown, so it propagates out of
				// DbPersistenceManager.Init before that method sets its initialized flag.
				factory = config.BuildSessionFactory();
			}
			catch (Exception x) 
			{
				Trace.WriteLine(x.ToString());
				throw;
			}
		}

		/// <summary>
		/// gets the logical delete property
		/// </summary>
		public bool UseLogicDelete 
		{
			get 
			{
				return ServiceManager.useLogicDelete;
			}
		}

		/// <summary>
		/// 加载一个对象
		/// </summary>
		/// <param name="i_type">对象类型</param>
		/// <param name="i_id">ID</param>
		/// <returns></returns>
		public object Load(Type i_type, int i_id)
		{
			object res;
			ISession session = null;

			try 
			{
				// Loads may run without a transaction, in which case a new session is opened. With
				// logical deletion on, the cast requires the type to derive from PersistentObject,
				// and a flagged object becomes an error wrapped with its id and type.
				session = GetSession(true);
				res = session.Load(i_type, i_id);

				if(useLogicDelete) 
				{
					if (((PersistentObject)res).IsDeleted)
					{
						throw new Exception();
					}
				}
				
				// The session is closed here only when no transaction owns it. Inside a
				// transaction it stays open in the thread's context.
				CloseOkSession(session);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				CloseFailedSession(session);
				throw new Exception(string.Format("Load Failed. Id:{0}, Type:{1}", i_id, i_type.ToString()), ex);
			}

			return res;
		}

		/// <summary>
		///	载入最新状态的对象； i_version=0，载入最新对象，如果结果为空， 将会发出异常
		/// </summary>
		/// <param name="i_branchId">BranchId</param>
		/// <param name="i_type">对象类型</param>
		/// <param name="i_version">对象版本</param>
		/// <returns></returns>
		public object Load(Type i_type, int i_branchId, int i_version)
		{
			object res;

			try 
			{
				// A version of 0 asks IdFilter for the current row that is not read-only, while
				// any other value asks for that exact version. UniqueResult returns null when no
				// row matches, which is turned into an error here.
				IdFilter filter = new IdFilter(i_type);
				filter.branchId = i_branchId;
				filter.versionNo = i_version;
				
				res = GetValue(filter);
				if (res == null) 
				{
					throw new Exception();
				}

				return res;
			}
			catch (Exception e) 
			{
				Trace.WriteLine(e.ToString());
				throw new Exception("Load Failed.", e);
			}
		}

		/// <summary>
		/// Begin a transaction
		/// </summary>
		public void BeginTransaction()
		{
			// Calls nest. For the sequence Begin, Begin, Commit, Commit, the counter goes 0, 1, 0,
			// and the real commit happens on the second Commit.
			object threadContext = GetThreadContext();
			if (transactionMap.Contains(threadContext)) 
			{
				((TransactionContext)transactionMap[threadContext]).Counter ++;
				return;
			}

			TransactionContext context = new TransactionContext();
			ISession session = factory.OpenSession();
			session.BeginTransaction();
			context.Session = session;
			context.Counter = 0;
			transactionMap.Add(threadContext, context);
		}

		/// <summary>
		/// commit a transaction
		/// </summary>
		public void Commit()
		{
			try
			{
				object threadContext = GetThreadContext();
				if (transactionMap.Contains(threadContext)) 
				{
					TransactionContext context = (TransactionContext)transactionMap[threadContext];
					if (context.Counter == 0) 
					{
						ISession session = context.Session;
						// This is the outermost commit. It closes the session and removes the
						// context, so the next BeginTransaction opens a new session.
						session.Transaction.Commit();
						session.Close();
						transactionMap.Remove(threadContext);
					}
					else 
					{
						context.Counter --;
					}

					context.TransactionChecked = false;
				} 
				else 
				{
					// Calling Commit with no open transaction throws. The catch below then calls
					// Rollback, which finds nothing to do.
					throw new Exception("Get the string from hash!");
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.ToString());
				// A failure rolls back the thread's whole transaction, whatever the nesting depth.
				// Only an exception of exactly NHibernate's stale-state type is wrapped in this
				// library's StaleObjectStateException; anything else is rethrown unchanged.
				Rollback();
				
				if (e.GetType()==typeof(NHibernate.StaleObjectStateException))
				{
					throw new StaleObjectStateException(e.Message,e);
				}

				throw;
			}
		}

		/// <summary>
		/// rollback transactions
		/// </summary>
		public void Rollback() 
		{
			// This does nothing when the thread has no transaction. Otherwise it ends the
			// transaction at once, so any outer Commit after it finds no context and throws.
			object threadContext = GetThreadContext();
			if (transactionMap.Contains(threadContext)) 
			{
				ISession session = ((TransactionContext)transactionMap[threadContext]).Session;
				session.Transaction.Rollback();
				session.Close();
				transactionMap.Remove(threadContext);
			}
		}

		/// <summary>
		/// Save
		/// </summary>
		/// <param name="i_obj">Object to be saved</param>
		public void Save(object i_obj)
		{
			ISession session = null;
			try 
			{
				// Writes need an open transaction on this thread, because GetSession(false) throws
				// without one. SaveOrUpdate inserts or updates the object.
				session = GetSession(false);
				session.SaveOrUpdate(i_obj);
				CloseOkSession(session);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				CloseFailedSession(session);
				throw new Exception("Save Failed.", ex);
			}
		}

		/// <summary>
		/// 删除对象
		/// </summary>
		/// <param name="i_type">对象类型</param>
		/// <param name="i_id">Id</param>
		public void Delete(Type i_type, int i_id)
		{
			ISession session = null;
			try 
			{
				session = GetSession(false);
				// With logical deletion on, the object is flagged and passed to Save, which reuses
				// this same transaction session.
				object obj = session.Get(i_type, i_id);
				
				if (useLogicDelete)
				{
					((PersistentObject)obj).IsDeleted = true;
					Save(obj);
				}
				else 
				{
					session.Delete(obj);
				}

				CloseOkSession(session);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				CloseFailedSession(session);
				throw new Exception(string.Format("Delete Failed. Id:{0}, Type:{1}", i_id, i_type.ToString()), ex);
			}
		}

		/// <summary>
		/// 删除对象
		/// </summary>
		/// <param name="i_obj">要删除的对象</param>
		public void Delete(object i_obj)
		{
			ISession session = null;
			try 
			{
				session = GetSession(false);
				if (useLogicDelete) 
				{
					((PersistentObject)i_obj).IsDeleted = true;
					Save(i_obj);
				}
				else 
				{
					session.Delete(i_obj);
				}
				CloseOkSession(session);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				CloseFailedSession(session);
				throw new Exception("Delete Failed.", ex);
			}
		}

		/// <summary>
		/// 查询数量
		/// </summary>
		/// <param name="i_type">对象类型</param>
		/// <param name="i_filter">Filter</param>
		/// <returns></returns>
		public int GetCount(Type i_type, Filter i_filter)
		{
			ISession session = null;
			IQuery query;
			int count;
			try 
			{
				session = GetSession(true);
				query = GetQuery(i_type, session, i_filter, true);
				
				// Convert handles whatever numeric type NHibernate returns for the count.
				count = Convert.ToInt32(query.UniqueResult());
				CloseOkSession(session);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				CloseFailedSession(session);
				throw new Exception(string.Format("GetCount Failed. Type:{0}", i_type.ToString()), ex);
			}

			return count;
		}

		/// <summary>
		/// 查询数量
		/// </summary>
		/// <param name="i_parent">父对象</param>
		/// <param name="i_collection">父对象的集合属性</param>
		/// <returns></returns>
		public int GetCount(object i_parent, IList i_collection)
		{
			return GetCount(i_parent, i_collection, "");
		}

		/// <summary>
		/// 查询数量
		/// </summary>
		/// <param name="i_parent">父对象</param>
		/// <param name="i_collection">父对象的集合属性</param>
		/// <param name="i_filter">过滤语句</param>
		/// <returns></returns>
		public int GetCount(object i_parent, IList i_collection, string i_filter)
		{
			ISession session = null;
			IQuery query;
			int count;

			try 
			{
				// This builds a collection-filter HQL string. A filter of "x = 1" gives "select
				// count(*) where x = 1", and an empty filter leaves only "select count(*)".
				string filter = "select count(*)";
				if(i_filter!=string.Empty) 
				{
					filter += " where ";
					filter += i_filter;
				}
				session = GetSession(true);
				// Locking with LockMode.Read reattaches the parent to this session without
				// updating it, so its lazy collection can be reached.
				session.Lock(i_parent, LockMode.Read);
				// An uninitialized collection is counted in the database through a filter instead
				// of being loaded. A collection that is already loaded uses its in-memory Count.
				if (!NHibernate.NHibernateUtil.IsInitialized(i_collection))
				{
					query = session.CreateFilter(i_collection, filter);
					count = Convert.ToInt32(query.UniqueResult());
				}
				else 
				{
					count = i_collection.Count;
				}
				CloseOkSession(session);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				CloseFailedSession(session);
				throw new Exception("GetCount Failed.", ex);
			}

			return count;
		}
		
		/// <summary>
		/// Get the value accordingly to the filter passed
		/// </summary>
		/// <param name="i_filter">flter</param>
		/// <returns>value</returns>
		public object GetValue(Filter i_filter) 
		{
			ISession session = null;
			IQuery query;
			object value;

			try 
			{
				session = GetSession(true);
				// No type is passed, so the filter must not be null, because GetQuery would
				// otherwise build from the null type. Unlike most methods here, errors are
				// rethrown unwrapped.
				query = GetQuery(null, session, i_filter, false);
				value = query.UniqueResult();
				CloseOkSession(session);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				CloseFailedSession(session);
				throw;
			}

			return value;
		}

		/// <summary>
		///	根据过滤条件载入某个类型的对象列表
		/// </summary>
		/// <param name="i_type">对象类型</param>
		/// <param name="i_pageSize">分页大小</param>
		/// <param name="i_pageNo">页码</param>
		/// <param name="i_filter">Filter</param>
		/// <returns>指定类型的对象列表</returns>
		public IList LoadList(Type i_type, int i_pageSize, int i_pageNo, Filter i_filter)
		{
			ISession session = null;
			IQuery query;
			IList lst;
			IList return_lst = new ArrayList();

			try 
			{
				session = GetSession(true);
				query = GetQuery(i_type, session, i_filter, false);
				// Paging applies only when both values are positive. For example, page 3 with a
				// size of 20 skips 40 rows and returns at most 20. Any other values return every
				// row.
				if (i_pageSize > 0 && i_pageNo > 0) 
				{
					query.SetMaxResults(i_pageSize);
					query.SetFirstResult(i_pageSize * (i_pageNo - 1));
				}

				lst = query.List();
				if (lst == null) 
				{
					throw new Exception();
				}

				// When the query projects several values, each row is an object[], and only its
				// first element is kept. Single-type results are returned as they are.
				if (query.ReturnTypes.Length > 1) 
				{
					for (int i = 0; i < lst.Count; i++) 
					{
						object obj = ((object[])lst[i])[0];
						return_lst.Add(obj);
					}
				}
				else 
				{
					return_lst = lst;
				}
				CloseOkSession(session);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex.ToString());
				CloseFailedSession(session);
				throw new Exception("LoadList Failed.", ex);
			}

			return return_lst;
		}

		/// <summary>
		/// 载入集合
		/// </summary>
		/// <param name="i_parent">父对象</param>
		/// <param name="i_collection">父对象的集合属性</param>
		/// <returns></returns>
		public IList LoadList(object i_parent, IList i_collection)
		{
			ISession session = null;
			try 
			{
				// The parent is reattached and the lazy collection is filled while the session is
				// open. The same list instance is returned.
				session = GetSession(true);
				session.Lock(i_parent, LockMode.Read);
				if (!NHibernate.NHibernateUtil.IsInitialized(i_collection))
				{
					NHibernate.NHibernateUtil.Initialize(i_collection);
				}
				CloseOkSession(session);
			}
			catch (Exception e)
			{
				Trace.WriteLine(e.ToString());
				CloseFailedSession(session);
				throw;
			}

			return i_collection;
		}
		#region Validate Methods
		/// <summary>
		/// Validate all the properties from specific object. If any property length exceeds
		/// the database requests, an Exception will be thrown by calling this method
		/// </summary>
		/// <param name="i_obj">Object to be validated</param>
		public void ValidatePropertiesLength(object i_obj)
		{
			// The mapping is looked up by the object's runtime type. Only properties whose
			// NHibernate type is exactly StringType are checked.
			NHibernate.Mapping.PersistentClass mapping = config.GetClassMapping(i_obj.GetType());

			foreach (NHibernate.Mapping.Property property in mapping.PropertyIterator)
			{
				//Only check for string properties.
				if (property.Type.GetType() == typeof(NHibernate.Type.StringType))
				{
					// Only the first mapped column is checked
					IEnumerator columns = property.ColumnIterator.GetEnumerator();
					if (columns.MoveNext())
					{
						NHibernate.Mapping.Column column = (NHibernate.Mapping.Column)columns.Current;
						// A length of 0 or less skips the check. Otherwise the value is read by
						// reflection through the mapped property name.
						int maxLength = column.Length;
						
						if (maxLength > 0)
						{
							// Get the value of the property
							string propValue = (string)i_obj.GetType().GetProperty(property.Name).GetValue(i_obj, null);

							int valueLength = 0;
							if (propValue != null)
							{
								valueLength = propValue.Length;
							}

							// A null value counts as length 0. For example, a 51-character value
							// in a column of length 50 throws.
							if (valueLength > maxLength)
							{
								throw new Exception();
							}
						}
					}
				}
			}
		}
		#endregion Validate Methods
		
		#region Helper Methods
		/// <summary>
		/// The thread's transaction session is returned when there is one, so every call inside a
		/// transaction shares a single session. Outside a transaction, reads get a new session and
		/// writes throw.
		/// </summary>
		private ISession GetSession(bool i_forLoad)
		{
			ISession res;
			object threadContext = GetThreadContext();
			if (transactionMap.Contains(threadContext)) 
			{
				res = ((TransactionContext)transactionMap[threadContext]).Session;
			} 
			else if (i_forLoad) 
			{
				res = factory.OpenSession();
			} 
			else 
			{
				throw new Exception("Get the string from hash!");
			}

			return res;
		}

		/// <summary>
		/// A session still owned by a transaction is left open for Commit or Rollback to close.
		/// </summary>
		private void CloseOkSession(ISession i_session)
		{
			if (i_session.GetCurrentTransaction() == null)
			{
				i_session.Close();
			}
		}

		/// <summary>
		/// The session is null when GetSession threw before the assignment. When a transaction is
		/// active, a failure rolls back the thread's whole transaction instead of only closing the
		/// session.
		/// </summary>
		private void CloseFailedSession(ISession i_session)
		{
			if (i_session == null)
			{
				return;
			}

			if (i_session.GetCurrentTransaction() == null)
			{
				i_session.Close();
			}
			else 
			{
				Rollback();
			}
		}

		/// <summary>
		/// The current thread object is the key, so a transaction belongs to the thread that began
		/// it and is invisible to other threads.
		/// </summary>
		private object GetThreadContext()
		{
			return Thread.CurrentThread;
		}

		/// <summary>
		/// With a filter, the filter builds the query and binds its own parameters, and the type is
		/// ignored. Without one, every row of the type is selected. For example, a type Ns.Customer
		/// with logical deletion on gives "from Ns.Customer as obj where obj.IsDeleted
		/// =:isDeleted", with the parameter bound to false.
		/// </summary>
		private IQuery GetQuery(Type i_type, ISession i_session, Filter i_filter, bool i_isCount) 
		{
			string hql;
			IQuery res;

			if (i_filter != null) 
			{
				res = i_filter.BuildQuery(i_session, i_isCount);
			}
			else 
			{
				if (i_isCount) 
				{
					hql = "select count(*) from " + i_type.FullName;
				}
				else 
				{
					hql = "from " + i_type.FullName;
				}

				if (useLogicDelete) 
				{
					hql += " as obj where obj.IsDeleted =:isDeleted";
				}

				res = i_session.CreateQuery(hql);

				if (useLogicDelete) 
				{
					res.SetBoolean("isDeleted", false);
				}
			}

			return res;
		}
		#endregion

		#region TransactionContext Class
		/// <summary>
		/// transaction context 
		/// </summary>
		private class TransactionContext
		{
			private ISession session = null;
			
			/// <summary>
			/// session accessor
			/// </summary>
			internal ISession Session
			{
				get
				{
					return session;
				}
				set
				{
					session = value;
				}
			}

			/// <summary>
			/// Counts the BeginTransaction calls made after the first. A value of 0 means the next
			/// Commit is the outermost one.
			/// </summary>
			private int counter = 0;

			/// <summary>
			/// session counter accessor
			/// </summary>
			internal int Counter
			{
				get
				{
					return counter;
				}
				set
				{
					counter = value;
				}
			}

			/// <summary>
			/// transaction checked accessor
			/// </summary>
			internal bool TransactionChecked
			{
				set
				{
					transactionChecked = value;
				}
			}

			private bool transactionChecked = false;
		}
		#endregion
	}
}
