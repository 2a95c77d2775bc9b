namespace Ixlevik.DBPL.Persistence
{
	/// <summary>
	/// active data catalog access
	/// </summary>
	public interface ICatalogCommand
	{
		/// <summary>
		/// verify if a database exists
		/// </summary>
		/// <param name="databaseName">database name</param>
		/// <returns>true if database exists</returns>
		bool CheckDatabase(string databaseName);

		/// <summary>
		/// create a database
		/// </summary>
		/// <param name="databaseName">database name</param>
		void CreateDatabase(string databaseName);

		/// <summary>
		/// execute data definition (DDL), data manipulation(DML) 
		/// and data control language (DCL) commands
		/// </summary>
		/// <param name="statement">sql statement</param>
		void ExecuteNonQuery(string statement);
	}
}
