using System.Collections.Generic;
using Ixlevik.DBPL.Persistence;

namespace Ixlevik.DBPL.Tests
{
	/// <summary>
	/// versioned test entity with a lazy bag of pages
	/// </summary>
	public class Document : PersistentObject
	{
		public string Title { get; set; }
		/// <summary>
		/// These property names are referenced as strings in filters and orderByColumn, so renaming
		/// them breaks those.
		/// </summary>
		public int branchId { get; set; }
		public int versionNo { get; set; }
		public bool readOnly { get; set; }
		public IList<Page> Pages { get; set; } = new List<Page>();
	}

	/// <summary>
	/// child test entity
	/// </summary>
	public class Page : PersistentObject
	{
		public string Text { get; set; }
	}

	/// <summary>
	/// find filter by title, ordered by version number in the filter's direction
	/// </summary>
	public class OrderedFindFilter : FindFilter
	{
		public OrderedFindFilter(string title) : base(typeof(Document), new FilterParameter[] { new FilterParameter("Title", title, true) })
		{
			orderByColumn = "versionNo";
		}

		public override string SQLCommand(bool isCount)
		{
			// The alias must match the "obj" alias the base query uses.
			return base.SQLCommand(isCount) + getOrderByClause("obj");
		}
	}
}
