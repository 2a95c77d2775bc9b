/*
 * Runs one round trip through the persistence layer. It initialises the manager from a config file
 * next to the executable, then saves two notes in one transaction. Next it lists and counts the
 * notes and looks up the one whose Text is "second" through a filter. Finally it deletes that note
 * in a second transaction and prints the new count.
 */
using System;
using System.IO;
using Ixlevik.DBPL.Persistence;

namespace Example
{
	/// <summary>
	/// the example's entity
	/// </summary>
	public class Note : PersistentObject
	{
		public string Text { get; set; }
	}

	/// <summary>
	/// saves, lists, counts, finds and deletes notes through DbPersistenceManager
	/// </summary>
	public static class Program
	{
		public static void Main()
		{
			DbPersistenceManager.Instance.Init(Path.Combine(AppContext.BaseDirectory, "hibernate.cfg.xml"), "Example");
			IServiceManager sm = DbPersistenceManager.Instance.ServiceManager;

			sm.BeginTransaction();
			sm.Save(new Note { Text = "first" });
			sm.Save(new Note { Text = "second" });
			sm.Commit();

			foreach (Note note in sm.LoadList(typeof(Note), 0, 0, null))
			{
				Console.WriteLine("Listed: {0} {1}", note.Id, note.Text);
			}
			Console.WriteLine("Count: {0}", sm.GetCount(typeof(Note), null));

			FindFilter filter = new FindFilter(typeof(Note), new FilterParameter[] { new FilterParameter("Text", "second", true) });
			Note found = (Note)sm.GetValue(filter);
			Console.WriteLine("Found: {0} {1}", found.Id, found.Text);

			sm.BeginTransaction();
			sm.Delete(found);
			sm.Commit();
			Console.WriteLine("Deleted {0}; count now: {1}", found.Id, sm.GetCount(typeof(Note), null));
		}
	}
}
