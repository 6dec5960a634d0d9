/*
 * Pairs a 64-bit X position with an integer value in a mutable struct.
 */
using System;

namespace GUILib
{
	public struct DataPoint{
		public Int64 X;
		public int Value;
		public DataPoint(Int64 X, int Value){
			this.X = X;
			this.Value = Value;
		}}
}
