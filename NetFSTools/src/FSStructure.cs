using System;

namespace NetFSTools
{
    //Single scanned structure
    [Serializable]
    public struct FSStructure
    {
        uint __Sector;
        uint __Tag;
        int __ValidatorIndex;

        //-----------------
        //Create from specific values
        public FSStructure(uint Sector, int ValidatorIndex, uint TagValue)
        {
            __Sector = Sector;
            __Tag = TagValue;
            __ValidatorIndex = ValidatorIndex;
        }
        //-----------------
        //The VERY first sector this structure takes
        public uint Sector
        {
            get
            {
                return __Sector;
            }
        }
        //-----------------
        //The internal validator index
        public int ValidatorIndex
        {
            get
            {
                return __ValidatorIndex;
            }
        }
        //-----------------
        //Get the validator that found this structure
        public FSStructureValidator GetValidator(FSScannerContext Context)
        {
            // ValidatorIndex is only meaningful for the Validators list of the context that
            // produced this structure, and it is not range-checked here.
            return Context.Validators[__ValidatorIndex];
        }
        //-----------------
        /*The meaning of this value is completely up to the validator;
         * It is a value with 4 bytes to either describe the structure itself,
         * or to describe its context, if possible. */
        public uint Tag
        {
            get
            {
                return __Tag;
            }
            set
            {
                // Tag is the only mutable field. Because this is a struct, setting it on a copy,
                // such as one read from a list, leaves the stored value unchanged.
                __Tag = value;
            }
        }

    }
}
