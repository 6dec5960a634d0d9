using Common;

namespace NetFSTools
{
    /// <summary> A validator that can tell, from a structure it found, where the file or directory it describes starts </summary>
    public interface IFileInformationProvider
    {
        /// <summary>
        /// StructureOffset is the structure's position inside StructureContainingBuffer; results
        /// come back through the ref parameters.
        /// </summary>
        bool GetFileBaseInformation(Segment StructureContainingBuffer, uint StructureOffset, FSScannerContext Context,
            ref bool IsDirectory, ref bool IsDeleted, ref string FileName,
            ref ulong FileStartAbsoluteAddress, ref uint ClusterSize, ref uint SkipBytes,
            ref int PreferredValidatorIndex);
    }
}
