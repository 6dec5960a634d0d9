/*
 * Immutable event data that reports a zero-fill flag, a required size and a percentage of
 * progress.
 */
using System;

namespace NetFSTools
{
	public class FillZeroArgs : EventArgs
	{
		private bool      __IsZeroFilling;
		private int       __ProgressInPercents;
		private long      __RequiredSize;

		/// <summary>
		/// The size comes before the progress here, unlike the field order.
		/// </summary>
		public FillZeroArgs(bool isZeroFilling, long requiredSize, int progressInPercents)
		{
			__IsZeroFilling = isZeroFilling;
			__ProgressInPercents = progressInPercents;
			__RequiredSize = requiredSize;
		}

		public bool IsZeroFilling { get { return __IsZeroFilling; } }
		public int ProgressInPercents { get { return __ProgressInPercents; } }
		public long RequiredSize { get { return __RequiredSize; } }
	}
}
