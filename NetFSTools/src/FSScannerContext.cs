/*
 * Holds everything a scan produces and everything needed to read it back: the space, the sector
 * size, the ordered validator list, and stores of found sectors keyed by validator index or by
 * structure class. Index keys are positions in the validator list, so that list's order must stay
 * the same between scan, save and reload. FSScanner fills the stores through the Add methods.
 * Later readers use the Enum methods, and Validate re-checks a sample against the space to give a
 * 0-255 score. The state can be written with BinaryFormatter and read back through a binder that
 * only admits the types such a file holds.
 */
using System;
using System.Collections.Generic;

using System.IO;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

using Common;

namespace NetFSTools
{
    /*Contains stores of all structures and validators, even when the scanner is running.
     * It is used to construct a file system driver afterwards. The class offers several
     * functions for storing and retreiving state, to the file system, to avoid rescan. */
    public class FSScannerContext
    {
        ILinearSpace __Space = null;

        uint __SectorSize = 0;

        List<FSStructureValidator> __Validators = new List<FSStructureValidator>();

        /// <summary>
        /// Each store below is created the first time its key is used, so a key that is missing
        /// means nothing of that kind was found.
        /// </summary>
        PooledStorage<PartitionInfo> __Partitions = new PooledStorage<PartitionInfo>(32);
        
        Dictionary<int, PooledStorage<uint>> __FileSignatureSectors = new Dictionary<int, PooledStorage<uint>>();
        Dictionary<int, PooledStorage<uint>> __FilePlacementSectors = new Dictionary<int, PooledStorage<uint>>();
        Dictionary<int, PooledStorage<uint>> __DirectoryPlacementSectors = new Dictionary<int, PooledStorage<uint>>();
        
        Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> __DirectorySignatures =
            new Dictionary<int, PooledStorage<FSDirectorySignatureInfo>>();

        Dictionary<EStructureClass, PooledStorage<FSStructure>> __StructuresByClass =
            new Dictionary<EStructureClass,PooledStorage<FSStructure>>();

        //----------------
        /*Initialize a new context, with default values*/
        public FSScannerContext(ILinearSpace Space, uint SectorSize)
        {
            __Space = Space;
            __SectorSize = SectorSize;
        }
        //----------------
        //Initialize the structures store from file.
        public FSScannerContext(Stream LoadFrom, ILinearSpace Space)
        {
            // The space is not part of the saved data, so the caller must supply the same space
            // that was scanned.
            __Space = Space;
            BinaryFormatter bf = new BinaryFormatter();
            // The binder is set before deserializing, so every type named in the stream passes
            // ScannerContextBinder.
            bf.Binder = new ScannerContextBinder();
            ScannerContextData d = (ScannerContextData)bf.Deserialize(LoadFrom);
            __SectorSize = d.SectorSize;
            __StructuresByClass = d.StructuresByClass;
            __FileSignatureSectors = d.FileSignatureSectors;
            __FilePlacementSectors = d.FilePlacementSectors;
            __DirectoryPlacementSectors = d.DirectoryPlacementSectors;
            __DirectorySignatures = d.DirectorySignatures;
            // The loaded validators replace any in the list, which keeps the saved validator
            // indices pointing at the same validators as when the file was saved.
            __Validators = d.Validators;
            __Partitions = d.Partitions;
        }

        //-----------------
        //Save state to file
        public void Save(Stream SaveTo)
        {
            BinaryFormatter bf = new BinaryFormatter();
            ScannerContextData d = new ScannerContextData();
            d.StructuresByClass = __StructuresByClass;
            d.SectorSize = __SectorSize;
            d.FileSignatureSectors = __FileSignatureSectors;
            d.FilePlacementSectors = __FilePlacementSectors;
            d.DirectorySignatures = __DirectorySignatures;
            d.DirectoryPlacementSectors = __DirectoryPlacementSectors;
            d.Validators = __Validators;
            d.Partitions = __Partitions;
            bf.Serialize(SaveTo, d);
        }

        //-----------------
        //Retreive the space used by this context
        public ILinearSpace Space
        {
            get
            {
                return __Space;
            }
        }
        //-----------------
        //Returns a list of all sectors that look like they may contain directory structures
        public System.Collections.Generic.IEnumerable<uint> EnumDirectoryPlacements(Type ValidatorType)
        {
            foreach (int DVI in __DirectoryPlacementSectors.Keys)
                if (__Validators[DVI].GetType() == ValidatorType)
                {
                    PooledStorage<uint> Sectors = __DirectoryPlacementSectors[DVI];
                    for (int i = 0; i < Sectors.Count; ++i)
                        yield return Sectors[i];
                }
        }
        //-----------------
        //Returns a list of all sectors that have been properly tagged
        public System.Collections.Generic.IEnumerable<FSDirectorySignatureInfo> EnumDirectorySignatures(Type ValidatorType)
        {
            foreach (int DVI in __DirectorySignatures.Keys)
                if (__Validators[DVI].GetType() == ValidatorType)
                {
                    PooledStorage<FSDirectorySignatureInfo> SignatureInfos = __DirectorySignatures[DVI];
                    for (int i = 0; i < SignatureInfos.Count; ++i)
                        yield return SignatureInfos[i];
                }
                
        }
        //-----------------
        //Returns a list of all sorted strucutes
        public Dictionary<EStructureClass, PooledStorage<FSStructure>> StructuresByClass
        {
            get
            {
                return __StructuresByClass;
            }
        }
        //-----------------
        //The sector size used by the scan
        public uint SectorSize
        {
            get
            {
                return __SectorSize;
            }
        }
        //------------------
        //Enumerate all structures of the given class that were detected during the scan
        public IEnumerable<FSStructure> EnumStructures(EStructureClass StructureClass)
        {
            // An unknown class yields an empty sequence rather than throwing.
            if (__StructuresByClass.ContainsKey(StructureClass) == true)
            {
                PooledStorage<FSStructure> Structures = __StructuresByClass[StructureClass];

                foreach (FSStructure ST in Structures.EnumItems())
                    yield return ST;
            }
        }
        //---------------------
        //Enumerate the structures of the given class that were found by the given validator type
        public IEnumerable<FSStructure> EnumStructures(EStructureClass Class, Type ValidatorType)
        {
            foreach (FSStructure FSS in EnumStructures(Class))
            {
                // Each structure is resolved to its validator through this context's list, so the
                // structure's ValidatorIndex must be valid for this context.
                Type T = FSS.GetValidator(this).GetType();
                if (T == ValidatorType)
                    yield return FSS;
            }
        }
        //-------------------------
        public void AddFileSignatureSector(int ValidatorIndex, uint Sector)
        {
            PooledStorage<uint> Store = null;
            if (__FileSignatureSectors.TryGetValue(ValidatorIndex, out Store) == false)
            {
                Store = new PooledStorage<uint>(2000);
                __FileSignatureSectors[ValidatorIndex] = Store;
            }
            Store.AddItem(Sector);
        }
        //----------------------
        //Contains all partitions found on any media
        public PooledStorage<PartitionInfo> Partitions
        {
            get
            {
                return __Partitions;
            }
        }
        //---------
        //Strucutre validators that generated this scan context.
        public List<FSStructureValidator> Validators
        {
            get
            {
                return __Validators;
            }
        }
        //---------
        //Dictionary of file signatures, by validator index
        public Dictionary<int, PooledStorage<uint>> FileSignatureSectors
        {
            get
            {
                return __FileSignatureSectors;
            }
        }
        //---------
        //Dictionary of file placements, by validator index
        public Dictionary<int, PooledStorage<uint>> FilePlacementSectors
        {
            get
            {
                return __FilePlacementSectors;
            }
        }
        //---------
        //Dictionary of folder placements, by validator index
        public Dictionary<int, PooledStorage<uint>> DirectoryPlacementSectors
        {
            get
            {
                return __DirectoryPlacementSectors;
            }
        }
        //---------
        //Dictionary of folder signatures, by validator index
        public Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> DirectorySignatires
        {
            get
            {
                return __DirectorySignatures;
            }
        }
        //---------
        //Adds a file structure definition at a given sector
        public void AddFilePlacement(int ValidatorIndex, uint Sector)
        {
            PooledStorage<uint> Store = null;
            if (__FilePlacementSectors.TryGetValue(ValidatorIndex, out Store) == false)
            {
                Store = new PooledStorage<uint>(2000);
                __FilePlacementSectors[ValidatorIndex] = Store;
            }
            Store.AddItem(Sector);
        }
        //---------
        //Adds a partition information entry from the scanner
        public void AddPartitionInfo(PartitionInfo PI)
        {
            __Partitions.AddItem(PI);
        }
        //---------
        //Adds a directory strucutre definition at a given sector
        public void AddDirectoryPlacement(int ValidatorIndex, uint Sector)
        {
            PooledStorage<uint> Store = null;
            if (__DirectoryPlacementSectors.TryGetValue(ValidatorIndex, out Store) == false)
            {
                Store = new PooledStorage<uint>(1000);
                __DirectoryPlacementSectors[ValidatorIndex] = Store;
            }
            Store.AddItem(Sector);
        }
        //--------
        //Add a directory signature at point
        public void AddDirectorySignature(int ValidatorIndex, uint Sector, uint Tag)
        {
            PooledStorage<FSDirectorySignatureInfo> Store = null;
            if (__DirectorySignatures.TryGetValue(ValidatorIndex, out Store) == false)
            {
                Store = new PooledStorage<FSDirectorySignatureInfo>(1000);
                __DirectorySignatures[ValidatorIndex] = Store;
            }
            FSDirectorySignatureInfo FDSI;
            FDSI.Sector = Sector;
            FDSI.Tag = Tag;
            Store.AddItem(FDSI);
        }
        //--------
        //Adds a fast structure validator
        public void AddStructureValidator(FSStructureValidator Validator)
        {
            __Validators.Add(Validator);
        }
        //---------
        //Adds a structure to the store of its class.
        public void AddStructure(FSStructure Structure, ulong Granularity)
        {
            PooledStorage<FSStructure> Store = null;
            // Structures are grouped by the Class of the validator that found them, not by
            // validator index, so different validators of the same class share one store.
            if (__StructuresByClass.TryGetValue(Structure.GetValidator(this).Class, out Store))
            {
                Store.AddItem(Structure);
                return;
            }
            else
            {
                __StructuresByClass[Structure.GetValidator(this).Class] = Store = new PooledStorage<FSStructure>(10000);
                Store.AddItem(Structure);
            }
        }
        //---------
        //Revalidates found file signatures and partition structures; returns a score from 0 to 255
        public byte Validate()
        {
            // Result counts the re-read sectors that still validate, and ValidAttemptCount counts
            // every try, including reads or validations that threw. Both stop at 255, so at most
            // 255 samples are checked in all.
            byte Result = 0;
            uint ValidAttemptCount = 0;
            uint dVal = 0;
            Segment CmpData = new Segment(__SectorSize);

            // File-signature sectors are sampled first, in dictionary key order. Only if fewer
            // than 255 tries were made are PartitionFS structures checked with the remaining
            // count.
            foreach (int i in FileSignatureSectors.Keys)
            {
                PooledStorage<uint> sec = FileSignatureSectors[i];
                FSStructureValidator Validator = __Validators[i];
                foreach (uint U in sec.EnumItems())
                {
                    try
                    {
                        __Space.ReadData((ulong)U * __SectorSize, __SectorSize, CmpData);
                        // Any answer other than Invalid counts as a pass. The tag output in dVal
                        // is discarded, and CmpData is reused for every read.
                        if (Validator.Validate(CmpData, this, ref dVal) !=
                            EStructureValidationStatus.Invalid)
                            if (Result < 255)
                                Result++;
                    }
                    catch
                    {
                    }
                    ValidAttemptCount++;
                    if (ValidAttemptCount == 255)
                        break;
                }
                if (ValidAttemptCount == 255)
                    break;
            }

            if ((ValidAttemptCount < 255) && (StructuresByClass.ContainsKey(EStructureClass.PartitionFS)))
            {
                foreach (FSStructure fst in StructuresByClass[EStructureClass.PartitionFS].EnumItems())
                {
                    try
                    {
                        __Space.ReadData((ulong)fst.Sector * __SectorSize, __SectorSize, CmpData);
                        FSStructureValidator Validator = __Validators[fst.ValidatorIndex];
                        if (Validator.Validate(CmpData, this, ref dVal) !=
                            EStructureValidationStatus.Invalid)
                            if (Result < 255)
                                Result++;
                    }
                    catch
                    {
                    }
                    ValidAttemptCount++;
                    if (ValidAttemptCount == 255)
                        break;
                }
            }

            // With nothing to check the score is 0, which also avoids dividing by zero below.
            if (ValidAttemptCount == 0)
                return 0;

            // The pass fraction is scaled to 0-255. For example, 150 passes in 200 tries gives 150
            // * 255 / 200 = 191. Since Result never exceeds ValidAttemptCount, the value fits in a
            // byte.
            return ((byte)((Result * 0xFF) / ValidAttemptCount));   
        }
        //----------
        //Used exclusively for loading from the disk
        [Serializable]
        internal struct ScannerContextData
        {
            /// <summary>
            /// This mirrors the context's stores one for one, so the same object graph is written
            /// by Save and read back by the loading constructor.
            /// </summary>
            public Dictionary<EStructureClass, PooledStorage<FSStructure>> StructuresByClass;
            public Dictionary<int, PooledStorage<uint>> FileSignatureSectors;
            public Dictionary<int, PooledStorage<uint>> FilePlacementSectors;
            public Dictionary<int, PooledStorage<uint>> DirectoryPlacementSectors;
            public Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> DirectorySignatures;
            public List<FSStructureValidator> Validators;
            public uint SectorSize;
            public PooledStorage<PartitionInfo> Partitions;
        }
        //----------
        //Lets a context file bring back only the types a saved context holds; any other type is refused
        sealed class ScannerContextBinder : SerializationBinder
        {
            static readonly Type[] __Allowed = { typeof(ScannerContextData), typeof(FSStructure), typeof(FSDirectorySignatureInfo),
                typeof(PartitionInfo), typeof(PooledStorage<>), typeof(Dictionary<,>), typeof(KeyValuePair<,>), typeof(List<>),
                typeof(int), typeof(uint) };

            /// <summary>
            /// The type is resolved from the names found in the stream. A name that does not
            /// resolve, or a resolved type that IsAllowed rejects, ends the load with a
            /// SerializationException.
            /// </summary>
            public override Type BindToType(string AssemblyName, string TypeName)
            {
                Type T = Type.GetType(TypeName + ", " + AssemblyName);
                if ((T == null) || (IsAllowed(T) == false))
                    throw new SerializationException("A scanner context file cannot hold " + TypeName);
                return T;
            }

            static bool IsAllowed(Type T)
            {
                // Arrays are judged by their element type, and generic types by each type argument
                // and then by their open definition. Example: Dictionary<int, PooledStorage<uint>>
                // passes because int, uint, PooledStorage<> and Dictionary<,> are all listed.
                if (T.IsArray)
                    return IsAllowed(T.GetElementType());
                if (T.IsGenericType)
                {
                    foreach (Type A in T.GetGenericArguments())
                        if (IsAllowed(A) == false)
                            return false;
                    T = T.GetGenericTypeDefinition();
                    //The dictionaries' comparers (EqualityComparer<T>.Default's classes)
                    if ((T.Assembly == typeof(object).Assembly) && (T.Namespace == "System.Collections.Generic") && T.Name.EndsWith("EqualityComparer`1"))
                        return true;
                }
                // Besides the listed types, only enums and FSStructureValidator subclasses from
                // this assembly are admitted, which covers the saved validators and the
                // structure-class keys.
                return (Array.IndexOf(__Allowed, T) >= 0) || ((T.Assembly == typeof(FSScannerContext).Assembly) &&
                    (T.IsEnum || typeof(FSStructureValidator).IsAssignableFrom(T)));
            }
        }
    }
}
