namespace Weldatia.Net
{
	/// <summary>
	/// Enumeration specifying the debug mode
	/// </summary>
	public enum DebugModes
	{
		/// <summary>
		/// None is the zero default, so an unset mode prints nothing.
		/// </summary>
		None = 0,
		/// <summary>
		/// Debug process in normal verbosity
		/// </summary>					 
		Normal = 1,
		/// <summary>
		/// Debug process in verbose mode
		/// </summary>
		Verbose = 2
	}
}
