namespace Ixlevik.DBPL.Common
{
	/// <summary>
	/// Enumerated different constant values
	/// </summary>
	internal class Constants
	{
		/// <summary>
		/// Already initialized
		/// </summary>
		internal const string AlreadyInitialized = "The database persistence manager has been already initialized!";
		/// <summary>
		/// Not initialized
		/// </summary>
		internal const string NotInitialized = "The database persistence manager has not been initialized!";
		/// <summary>
		/// Improper configuration
		/// </summary>
		internal const string ImproperConfiguration = "The database persistence manager has not been properly initialized!";

		/// <summary>
		/// Ctor
		/// </summary>
		private Constants() { }
	}
}
