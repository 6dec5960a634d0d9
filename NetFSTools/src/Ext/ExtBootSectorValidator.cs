/*
 * Validates a segment as an Ext boot sector for the scanner: it parses the segment as an Ext
 * superblock and reports Valid when the superblock's common fields pass the Ext boot sector check,
 * Invalid otherwise; tagValue is left as it is.
 */
using System;
using System.Runtime.Serialization;
using Common;

namespace NetFSTools.Ext
{
    [Serializable]
    public class ExtBootSectorValidator : FSStructureValidator
    {
        public ExtBootSectorValidator() { }
        public ExtBootSectorValidator(SerializationInfo info, StreamingContext context) { }

        public override EStructureClass Class
        {
            get { return EStructureClass.Ext; }
        }

        public override EStructureComplexity Complexity
        {
            get { return EStructureComplexity.Hard; }
        }

        public override EStructureValidationStatus Validate(Segment data, FSScannerContext context, ref uint tagValue)
        {
            if (data == null) throw new ArgumentNullException("ExtBootSectorValidator.Segment is null");
            // Any exception from parsing or checking is swallowed, so malformed data yields
            // Invalid instead of stopping the scan.
            try
            {
                ExtSuperblock sb = new ExtSuperblock(data);
                if (ExtBootSector.IsExtBootSector(sb.CommonFields)) return EStructureValidationStatus.Valid;
            }
            catch (Exception) { }
            return EStructureValidationStatus.Invalid;
        }
    }
}
