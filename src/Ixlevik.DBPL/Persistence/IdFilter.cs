using System;

namespace Ixlevik.DBPL.Persistence 
{
	/// <summary>
	/// 查找对象的Filter
	/// </summary>
	class IdFilter : Filter
	{
		/// <summary>
		/// Filter constructor
		/// </summary>
		/// <param name="i_type">type</param>
		public IdFilter(Type i_type) : base(i_type)
		{
		}

		private int m_branchId = 0;

		/// <summary>
		/// gets or sets the branch id property
		/// </summary>
		public int branchId
		{
			get
			{
				return m_branchId;
			}
			set
			{
				m_branchId = value;
			}
		}

		private int m_versionNo = 0;

		/// <summary>
		/// gets or sets the version number
		/// </summary>
		public int versionNo
		{
			get
			{
				return m_versionNo;
			}
			set
			{
				m_versionNo = value;
			}
		}

		/// <summary>
		/// build HQL query
		/// </summary>
		/// <param name="isCount">Flag indicating if the query should return the number of records</param>
		/// <returns>query string</returns>
		public override string SQLCommand(bool isCount)
		{
			// Example: versionNo 0 gives "SELECT obj from T as obj WHERE obj.branchId = :branchId
			// and obj.readOnly =:readOnly". A nonzero version selects that version instead.
			string localSQLCommand = "SELECT obj from " + m_type.FullName + " as obj WHERE obj.branchId = :branchId";	//组合后的sql语句

			if (versionNo != 0)
			{
				localSQLCommand += " and obj.versionNo = :versionNo"; //查找某个特定的版本
			}
			else 
			{
				localSQLCommand += " and obj.readOnly =:readOnly";	//不指定版本的情况下，排除readOnly＝1的对象
			}

			// Throws InvalidOperationException if the persistence manager has not been
			// initialized.
			if (DbPersistenceManager.Instance.ServiceManager.UseLogicDelete) 
			{
				localSQLCommand += " AND obj.IsDeleted = :isDeleted";
			}

			return localSQLCommand;
		}

		internal override NHibernate.IQuery BuildQuery(NHibernate.ISession session, bool isCount)
		{
			NHibernate.IQuery query = null;
			try 
			{
				query = session.CreateQuery(this.SQLCommand(isCount));

				// Id filter specific code
				query.SetInt32("branchId", this.branchId);
				// These branches must mirror those in SQLCommand. Each bound name has to appear in
				// the HQL, and each declared name has to be bound.
				if (this.versionNo != 0) 
				{
					query.SetInt32("versionNo", this.versionNo);
				}
				else 
				{
					query.SetParameter("readOnly", false);
				}

				if (DbPersistenceManager.Instance.ServiceManager.UseLogicDelete) 
				{
					query.SetParameter("isDeleted", false);
				}
			}
			catch (Exception e)
			{
				throw e;
			}

			return query;
		}
	}
}
