using System;

namespace NetFSTools
{
	/// <summary>
	/// Description of PartitionTableError.
	/// </summary>
	public class PartitionTableError : Exception
	{
		/// <summary>
		/// Carries only a message, with no inner exception or error code.
		/// </summary>
		public PartitionTableError(String message) : base(message)
		{
		}
	}
}
