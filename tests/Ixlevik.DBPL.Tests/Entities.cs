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
}
