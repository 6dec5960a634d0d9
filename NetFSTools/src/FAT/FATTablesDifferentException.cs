/*
 * An exception type that only passes its message to the base Exception.
 */
using System;

namespace NetFSTools.FAT
{
	public class FATTablesDifferentException : Exception
	{
		public FATTablesDifferentException(string message)
			: base(message)
		{
		}
	}
}
