using System;
using System.Collections;

namespace Ixlevik.DBPL.Persistence
{
	/// <summary>
	/// criteria object serving as filter when querying entities
	/// </summary>
	abstract public class Filter
	{
		protected Type m_type;

		/// <summary>
		/// filter constructor
		/// </summary>
		/// <param name="i_type">Type</param>
		public Filter(string i_type)
		{
			// Type.GetType returns null for a name it cannot resolve, which leaves m_type null.
			// FindFilter.SQLCommand then fails on FullName.
			m_type = Type.GetType(i_type);
			// Every constructor defaults ordering to "Modified". The column name goes unescaped
			// into the HQL built by getOrderByClause.
			orderByColumn = "Modified";
		}

		/// <summary>
		/// filter constructor
		/// </summary>
		/// <param name="i_type">type</param>
		public Filter(Type i_type)
		{
			m_type = i_type;
			orderByColumn = "Modified";
		}

		/// <summary>
		/// filter constructor 
		/// </summary>
		/// <param name="i_type">type</param>
		/// <param name="parameters">query parameters</param>
		public Filter(Type i_type, FilterParameter[] parameters) 
		{
			m_type = i_type;
			this.parameters = parameters;
			orderByColumn = "Modified";
		}
		
		private string m_orderByColumn = "";	//排序字段

		/// <summary>
		/// property for the order by column
		/// </summary>
		public string orderByColumn
		{
			get
			{
				return m_orderByColumn;
			}

			set
			{
				m_orderByColumn = value;
			}
		}

		/// <summary>
		/// hql order by clause builder
		/// </summary>
		/// <param name="i_objectName">database object</param>
		/// <returns>order by clause</returns>
		protected string getOrderByClause(string i_objectName)
		{
			// Example: "obj", "Modified" and Descending give " order by obj.Modified desc ". Any
			// direction other than Ascending yields desc.
			return " order by " + i_objectName + "." + m_orderByColumn + (m_orderDirection == OrderDirection.Ascending ? " asc " : " desc ");
		}

		/// <summary>
		/// get the type
		/// </summary>
		public Type type
		{
			get
			{
				return m_type;
			}
		}
		
		private OrderDirection m_orderDirection = OrderDirection.Descending;	//排序方式

		/// <summary>
		/// gets or sets the ordering direction
		/// </summary>
		public OrderDirection orderDirection
		{
			get
			{
				return m_orderDirection;
			}
			set
			{
				m_orderDirection = value;
			}
		}

		/// <summary>
		/// Null when the filter is built without parameters. BuildQuery and FindFilter both test
		/// for null.
		/// </summary>
		private readonly FilterParameter[] parameters;
		/// <summary>
		/// Query parameters list accessor
		/// </summary>
		protected FilterParameter[] Parameters 
		{
			get 
			{
				return this.parameters;
			}
		}

		/// <summary>
		/// build a quary based on the query parameters
		/// </summary>
		/// <param name="session">persistence session</param>
		/// <param name="isCount">count results</param>
		/// <returns>HQL query</returns>
		internal virtual NHibernate.IQuery BuildQuery(NHibernate.ISession session, bool isCount) 
		{
			NHibernate.IQuery query = null;
			try 
			{
				query = session.CreateQuery(this.SQLCommand(isCount));

				if (parameters != null)
				{
					foreach(FilterParameter parameter in parameters) 
					{
						// Only set parameters are bound, so SQLCommand must declare a named
						// parameter for exactly those that are set.
						if (parameter.IsSet)
						{
							query.SetParameter(parameter.Name, parameter.Value);
						}
					}
				}
			}
			catch (Exception e)
			{
				throw e;
			}

			return query;
		}

		/// <summary>
		/// Abstract method for building the Hql query
		/// </summary>
		/// <param name="isCount">Flag indicating if the query pursues count results</param>
		/// <returns>query string</returns>
		abstract public string SQLCommand(bool isCount);

		/// <summary>
		/// get the list of multi-column values directions
		/// </summary>
		/// <returns>ordering columns list</returns>
		public IList GetOrderByColumns()
		{
			return null;
		}
	}
}
