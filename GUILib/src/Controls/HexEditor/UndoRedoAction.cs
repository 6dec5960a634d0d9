using System;

namespace GUILib.Controls.HexEditor
{
	/// <summary>
	/// One undo/redo step over a contiguous block: element i of each array belongs to byte
	/// StartOffset + i.
	/// </summary>
	public class UndoRedoAction
	{
		#region Constructors

		/// <summary>
		/// Ctor
		/// </summary>
		/// <param name="startOffset">start offset of modified block</param>
		/// <param name="prevValues">old values</param>
		/// <param name="newValues">new values</param>
		public UndoRedoAction(int startOffset, byte[] prevValues, byte[] newValues)
		{
			// Equal lengths let Count serve both arrays. A null array throws
			// NullReferenceException here.
			if (prevValues.Length != newValues.Length)
				throw new ArgumentException("Undo/Redo Action: previous values array length != new values array length");
			this.__StartOffset      = startOffset;
			// The arrays are kept by reference, so later changes by the caller alter the recorded
			// step.
			this.__PreviousValues   = prevValues;
			this.__NewValues        = newValues;
		}

		#endregion

		#region Props

		int     __StartOffset;

		/// <summary>
		/// byte offset of the modified block
		/// </summary>
		public int StartOffset { get { return this.__StartOffset; } }

		/// <summary>
		/// previous values
		/// </summary>
		byte[] __PreviousValues;
		
		/// <summary>
		/// new values
		/// </summary>
		byte[] __NewValues;

		/// <summary>
		/// returns array of changed bytes
		/// </summary>
		public byte[] PreviousValues { get { return __PreviousValues; } }

		/// <summary>
		/// returns new values
		/// </summary>
		public byte[] NewValues { get { return __NewValues; } }

		/// <summary>
		/// returns bytes count in modified block
		/// </summary>
		public int Count { get { return __NewValues.Length; } }
		#endregion
	}
}
