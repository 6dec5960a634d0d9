using System.Runtime.Serialization;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// Description of FSStructureValidator.
	/// </summary>
	public abstract class FSStructureValidator : ISerializable
	{
		public abstract EStructureClass Class { get; }
		/// <summary>
		/// Hardness level of the implemented structure (hard to find?)
		/// </summary>
		public abstract EStructureComplexity Complexity { get; }
		/// <summary>
		/// Checks the structure at the start of Data; TagValue is passed by ref so an
		/// implementation can hand a value back.
		/// </summary>
		public abstract EStructureValidationStatus Validate(Segment Data, FSScannerContext Context, ref uint TagValue);

      
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
		}
	}
}
