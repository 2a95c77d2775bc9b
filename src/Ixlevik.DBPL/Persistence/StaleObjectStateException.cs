using System;

namespace Ixlevik.DBPL.Persistence
{
	/// <summary>
	/// stale object state exception
	/// </summary>
	public class StaleObjectStateException : ApplicationException
	{
		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="i_message">the exception message</param>
		/// <param name="i_innerException">inner exception</param>
		public StaleObjectStateException(string i_message, Exception i_innerException) : base(i_message, i_innerException)
		{
		}
	}
}
