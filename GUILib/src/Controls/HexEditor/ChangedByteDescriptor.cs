namespace GUILib.Controls.HexEditor
{
	/// <summary>
	/// Holds information about which and how bytes have changed
	/// </summary>
	public class ChangedByteDescriptor
	{
		#region Constructors
		
		/// <summary>
		/// ctor
		/// </summary>
		/// <param name="offset">offset of the changed byte</param>
		/// <param name="originalValue">original value</param>
		/// <param name="newValue">new value</param>
		public ChangedByteDescriptor(long offset, byte originalValue, byte newValue)
		{
			// The fields are set only here and exposed read-only, so a descriptor never changes
			// after it is built. The offset is a long, unlike UndoRedoAction's int start offset.
			this.__Offset        = offset;
			this.__OriginalValue = originalValue;
			this.__NewValue      = newValue;
		}

		#endregion

		#region Props

		long __Offset;
		
		byte __OriginalValue;

		byte __NewValue;

		/// <summary>
		/// returns an offset of the changed byte
		/// </summary>
		public long Offset { get { return __Offset; } }

		/// <summary>
		/// returns an original value of the changed byte
		/// </summary>
		public byte OriginalValue { get { return __OriginalValue; } }

		/// <summary>
		/// returns a new value of the changed byte
		/// </summary>
		public byte NewValue { get { return __NewValue; } }
		#endregion
	}
}
