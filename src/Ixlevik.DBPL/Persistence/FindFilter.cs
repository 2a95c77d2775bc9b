using System;
using System.Text;

namespace Ixlevik.DBPL.Persistence 
{
	/// <summary>
	/// 简单如find的Filter
	/// </summary>
	public class FindFilter : Filter
	{
		/// <summary>
		/// Filter constructor
		/// </summary>
		/// <param name="i_type">type</param>
		/// <param name="columns">filter columns</param>
		public FindFilter(Type i_type, FilterParameter[] columns) : base(i_type, columns)
		{
			// An empty array is rejected. A null array throws NullReferenceException here, after
			// the base constructor has already stored it.
			if (columns.Length == 0) 
			{
				throw new ArgumentException();
			}
		}

		/// <summary>
		/// Filter constructor
		/// </summary>
		/// <param name="i_type">Type</param>
		public FindFilter(Type i_type) : base(i_type)
		{
		}

		/// <summary>
		/// HQL query builder. Build the query based on the parameters passed
		/// </summary>
		public override string SQLCommand(bool isCount)
		{
			HqlWhere hqlWhere = new HqlWhere();
			StringBuilder sb = new StringBuilder();

			if (isCount) 
			{
				sb.Append("select count (obj) from ");
			}
			else 
			{
				sb.Append("select obj from ");
			}
			sb.Append(this.m_type.FullName);
			sb.Append(" as obj");

			if (this.Parameters != null) 
			{
				foreach(FilterParameter parameter in this.Parameters) 
				{
					if (parameter.IsSet)
					{
						// Example: set parameters Code and Status give " WHERE obj.Code=:Code and
						// obj.Status=:Status ", because HqlWhere strips the leading "and " from
						// the first condition. No order by clause is added.
						hqlWhere = hqlWhere + "and obj." + parameter.Name + "=:" + parameter.Name;
					}
				}

				sb.Append(hqlWhere);
			}
			
			return sb.ToString();
		}
	}
}
