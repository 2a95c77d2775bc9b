namespace Ixlevik.DBPL.Persistence
{
	/// <summary>
	/// query parameter definition
	/// </summary>
	public struct FilterParameter
	{
		private string name;		// parameter name
		private string value;		// parameter value
		/// <summary>
		/// When false, filters neither add this parameter to the where clause nor bind it. The
		/// two-argument constructor and default(FilterParameter) both leave it false.
		/// </summary>
		private bool isSet;			// value is set

		/// <summary>
		/// query parameter constructor
		/// </summary>
		/// <param name="name">parameter name</param>
		/// <param name="value">parameter value</param>
		/// <param name="isSet">value is set</param>
		public FilterParameter(string name, string value, bool isSet) 
		{
			this.name = name;
			// The value is bound as a string, so the HQL compares the property against this text.
			this.value = value;
			this.isSet = isSet;
		}

		/// <summary>
		/// query parameter constructor
		/// </summary>
		/// <param name="name">parameter name</param>
		/// <param name="value">value</param>
		public FilterParameter(string name, string value) : this(name, value, false) 
		{
		}

		/// <summary>
		/// Name accessor method
		/// </summary>
		public string Name 
		{
			get
			{
				return this.name;
			}
		}

		/// <summary>
		/// Value accessor method
		/// </summary>
		public string Value
		{
			get 
			{
				return this.value;
			}
		}

		/// <summary>
		/// IsSet accessor method
		/// </summary>
		public bool IsSet 
		{
			get 
			{
				return this.isSet;
			}
		}
	}
}
