using System;

namespace Ixlevik.DBPL.Persistence 
{
	/// <summary>
	/// a string like class that performs HQL auto-where clauses
	/// </summary>
	public class HqlWhere 
	{
		/// <summary>
		/// Becomes true with the first condition and decides whether " WHERE " is emitted.
		/// </summary>
		private bool whereAdded;
		private string strBuf;

		/// <summary>
		/// ctor
		/// </summary>
		public HqlWhere()
		{
			Reset();
		}

		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="w">compose where clause</param>
		public HqlWhere(HqlWhere w) 
		{
			whereAdded = w.whereAdded;
			strBuf = w.strBuf;
		}

		/// <summary>
		/// reset where clause
		/// </summary>
		public void Reset()
		{
			whereAdded = false;
			strBuf = string.Empty;
		}

		/// <summary>
		/// ToString
		/// </summary>
		/// <returns>where clause</returns>
		public override String ToString() 
		{
			return strBuf;
		}

		/// <summary>
		/// Equals
		/// </summary>
		/// <param name="obj">object</param>
		/// <returns>equality indicator</returns>
		public override bool Equals(Object obj) 
		{
			// A null obj throws NullReferenceException here instead of returning false.
			if (obj.GetType() != typeof(HqlWhere)) 
			{
				return false;
			}

			HqlWhere w = (HqlWhere)obj;

			return ((w.whereAdded == whereAdded) && (w.strBuf.Equals(strBuf)));
		}

		/// <summary>
		/// HashCode
		/// </summary>
		/// <returns>hashcode</returns>
		public override int GetHashCode() 
		{
			return base.GetHashCode();
		}

		/// <summary>
		/// compose where clause
		/// </summary>
		/// <param name="w">where clause</param>
		/// <param name="cond">composed where clause</param>
		/// <returns>new where clause</returns>
		public static HqlWhere operator + (HqlWhere w, string cond) 
		{
			// Works on a copy and leaves w unchanged, so callers must assign the result back.
			HqlWhere w1 = new HqlWhere(w);

			if (w1.whereAdded == false) 
			{
				w1.whereAdded = true;
				cond = cond.Trim();
				// Only the first condition loses a leading "AND ", "and ", "OR " or "or "; other
				// casings stay. Later conditions are appended as given, so each must carry its own
				// connector.
				if (cond.StartsWith("AND ") || cond.StartsWith("and ")) 
				{
					cond = cond.Substring(4);
				}
				else if (cond.StartsWith("OR ") || cond.StartsWith("or ")) 
				{
					cond = cond.Substring(3);
				}
				w1.strBuf = w1.strBuf + " WHERE " + cond + " ";
			}
			else {
				w1.strBuf = w1.strBuf + cond + " ";
			}

			return w1;
		}
			
		/// <summary>
		/// cast to string implicitly
		/// </summary>
		/// <param name="w">where clause</param>
		/// <returns>string</returns>
		public static implicit operator string(HqlWhere w)
		{
			return w.strBuf;
		}
	}
}
