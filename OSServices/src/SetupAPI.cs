/*
 * Lists Windows devices of a setup class or device interface class and describes each one, using
 * SetupAPI and Configuration Manager (cfgmgr32) calls. EnumDevices and EnumInterfaces open a
 * device information set with SetupDiGetClassDevs, walk its members lazily as iterators, and
 * destroy the set in a finally block. For every device they yield, BuildDevInfo reads registry
 * string properties and the device instance ID, and parses USB vendor and product codes from that
 * ID. It also reads the memory, I/O and DMA descriptors that GetResources collects from the
 * device's logical configuration. Because both enumerators are iterators, no native call runs
 * until the first MoveNext.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace OSServices
{
    // From Microsoft SDK\include\spapidef.h, GUID_DEVINTERFACE_*

    public class SetupAPI
    {
        public const uint DIGCF_PRESENT         = 0x02;   // Return only devices that are currently present in a system.
        public const uint DIGCF_DEVICEINTERFACE = 0x10;   // Return devices that support device interfaces. If the GUID in ClassGuid represents a device interface class, set this flag in DeviceInfoData.
        public const uint DIGCF_ALLCLASSES      = 0x04;   // Return a list of installed devices for specified Driver = null all device classes.


        // From winreg.h
        internal const uint REG_SZ = 0x1; /* Unicode nul terminated string */
        /// <summary>
        /// Together with REG_SZ, the only registry types GetDeviceRegistryProperty turns into text;
        /// for this multi-string type only the text up to the first nul is returned.
        /// </summary>
        internal const uint REG_MULTI_SZ = 0x7; /* Multiple Unicode strings */

        /// <summary>
        /// Success code for the cfgmgr32 imports below; GetResources and BuildDevInfo compare calls
        /// against it and skip the dependent step on any other value.
        /// </summary>
        public const uint CR_SUCCESS = 0x0;

        /// <summary>
        /// Union of the four CM_CDMASK bits below: 0x1 | 0x2 | 0x4 | 0x8 = 0xF.
        /// </summary>
        internal const uint CM_CDMASK_VALID = 0x0000000F;       // DevNode details supported by CM_Get_DevNode_Registry_Property
        internal const uint CM_CDMASK_DEVINST = 0x00000001;
        internal const uint CM_CDMASK_RESDES = 0x00000002;
        internal const uint CM_CDMASK_FLAGS = 0x00000004;
        internal const uint CM_CDMASK_DESCRIPTION = 0x00000008;
        
        internal const uint CM_CDFLAGS_DRIVER       = 0x00000001;
        internal const uint CM_CDFLAGS_ROOT_OWNED   = 0x00000002;
        internal const uint CM_CDFLAGS_RESERVED     = 0x00000004;

        // Installation Descriptor Flags
        internal const uint DN_ROOT_ENUMERATED    = 0x00000001; /* Was enumerated by ROOT.                       */
        internal const uint DN_DRIVER_LOADED      = 0x00000002; /* Has Register_Device_Driver()                  */
        internal const uint DN_ENUM_LOADED        = 0x00000004; /* Has Register_Enumerator()                     */
        internal const uint DN_STARTED            = 0x00000008; /* Is currently configured                       */
        internal const uint DN_MANUAL             = 0x00000010; /* Manually installed                            */
        internal const uint DN_NEED_TO_ENUM       = 0x00000020; /* May need reenumeration                        */
        internal const uint DN_NOT_FIRST_TIME     = 0x00000040; /* Has received a config                         */
        internal const uint DN_HARDWARE_ENUM      = 0x00000080; /* Enum generates hardware ID                    */
        internal const uint DN_LIAR               = 0x00000100; /* Lied about can reconfig once                  */
        internal const uint DN_HAS_MARK           = 0x00000200; /* Not CONFIGATTN_MARK                           */
        /// <summary>
        /// GetResources tests this status bit: when set, the allocated configuration is skipped,
        /// and the boot configuration is skipped too if the problem code is
        /// CM_PROB_HARDWARE_DISABLED.
        /// </summary>
        internal const uint DN_HAS_PROBLEM        = 0x00000400; /* Need device installer                         */
        internal const uint DN_FILTERED           = 0x00000800; /* Is filtered                                   */
        internal const uint DN_MOVED              = 0x00001000; /* Has been moved                                */
        internal const uint DN_DISABLEABLE        = 0x00002000; /* Can be disabled                               */
        internal const uint DN_REMOVABLE          = 0x00004000; /* Can be removed                                */
        internal const uint DN_PRIVATE_PROBLEM    = 0x00008000; /* Has a private problem                         */
        internal const uint DN_MF_PARENT          = 0x00010000; /* Multi function parent                         */
        internal const uint DN_MF_CHILD           = 0x00020000; /* Multi function child                          */
        internal const uint DN_WILL_BE_REMOVED    = 0x00040000; /* DevInst is being removed                      */


        // Capability Descriptor Flags
        internal const uint DN_NOT_FIRST_TIMEE    = 0x00080000; /* Has received a config enumerate               */
        internal const uint DN_STOP_FREE_RES      = 0x00100000; /* Set when the device is hot-removed            */
        internal const uint DN_REBAL_CANDIDATE    = 0x00200000; /* Don't skip during rebalance                   */
        internal const uint DN_BAD_PARTIAL        = 0x00400000; /* This devnode's log_confs do not have same res */
        internal const uint DN_NT_ENUMERATOR      = 0x00800000; /* This devnode's is an NT enumerator            */
        internal const uint DN_NT_DRIVER          = 0x01000000; /* This devnode's is an NT driver                */
        internal const uint DN_NEEDS_LOCKING      = 0x02000000; /* Devnode need lock resume processing           */
        internal const uint DN_ARM_WAKEUP         = 0x04000000; /* Devnode can be the wakeup device              */
        internal const uint DN_APM_ENUMERATOR     = 0x08000000; /* APM aware enumerator                          */
        internal const uint DN_APM_DRIVER         = 0x10000000; /* APM aware driver                              */
        internal const uint DN_SILENT_INSTALL     = 0x20000000; /* Silent install                                */
        internal const uint DN_NO_SHOW_IN_DM      = 0x40000000; /* No show in device manager                     */
        internal const uint DN_BOOT_LOG_PROB      = 0x80000000; /* Had a problem during preassignment of boot log conf */
        /// <summary>
        /// Alias of DN_LIAR: both name bit 0x100, so a status test cannot tell them apart.
        /// </summary>
        internal const uint DN_NEED_RESTART = DN_LIAR;
        /// <summary>
        /// Shares bit 0x40 with DN_NOT_FIRST_TIME.
        /// </summary>
        internal const uint DN_DRIVER_BLOCKED = DN_NOT_FIRST_TIME;

        /// <summary>
        /// Same value as DN_MOVED (0x1000).
        /// </summary>
        internal const uint DN_LEGACY_DRIVER      = 0x00001000; /* This is a legacy driver */

    
        internal const uint CM_PROB_NOT_CONFIGURED = 0x00000001;              /* config flag */
        internal const uint CM_PROB_DEVLOADER_FAILED = 0x00000002;            /* devloader */
        internal const uint CM_PROB_OUT_OF_MEMORY = 0x00000003;               /* out of memory */
        internal const uint CM_PROB_ENTRY_IS_WRONG_TYPE = 0x00000004;
        internal const uint CM_PROB_LACKED_ARBITRATOR = 0x00000005;
        internal const uint CM_PROB_BOOT_CONFIG_CONFLICT = 0x00000006;
        internal const uint CM_PROB_FAILED_FILTER = 0x00000007;
        internal const uint CM_PROB_DEVLOADER_NOT_FOUND = 0x00000008;         /* devloader */
        internal const uint CM_PROB_INVALID_DATA = 0x00000009;
        internal const uint CM_PROB_FAILED_START = 0x0000000A;
        internal const uint CM_PROB_LIAR = 0x0000000B;
        internal const uint CM_PROB_NORMAL_CONFLICT = 0x0000000C;             /* config flag */
        internal const uint CM_PROB_NOT_VERIFIED = 0x0000000D;
        internal const uint CM_PROB_NEED_RESTART = 0x0000000E;                /* config flag */
        internal const uint CM_PROB_REENUMERATION = 0x0000000F;
        internal const uint CM_PROB_PARTIAL_LOG_CONF = 0x00000010;
        internal const uint CM_PROB_UNKNOWN_RESOURCE = 0x00000011;            /* resource tag */
        internal const uint CM_PROB_REINSTALL = 0x00000012;
        internal const uint CM_PROB_REGISTRY = 0x00000013;
        internal const uint CM_PROB_VXDLDR = 0x00000014;                      /* vxd */
        internal const uint CM_PROB_WILL_BE_REMOVED = 0x00000015;             /* DN_WILL_BE_REMOVED */
        internal const uint CM_PROB_DISABLED = 0x00000016;                    /* DN_NEED_TO_ENUM */
        internal const uint CM_PROB_DEVLOADER_NOT_READY = 0x00000017;         /* devloader */
        internal const uint CM_PROB_DEVICE_NOT_THERE = 0x00000018;
        internal const uint CM_PROB_MOVED = 0x00000019;
        internal const uint CM_PROB_TOO_EARLY = 0x0000001A;
        internal const uint CM_PROB_NO_VALID_LOG_CONF = 0x0000001B;           /* config flag */
        internal const uint CM_PROB_FAILED_INSTALL = 0x0000001C;
        /// <summary>
        /// Checked in GetResources together with DN_HAS_PROBLEM to decide whether the boot
        /// configuration may be read.
        /// </summary>
        internal const uint CM_PROB_HARDWARE_DISABLED = 0x0000001D;
        internal const uint CM_PROB_CANT_SHARE_IRQ = 0x0000001E;              /* config flag */
        internal const uint CM_PROB_FAILED_ADD = 0x0000001F;
        internal const uint CM_PROB_DISABLED_SERVICE = 0x00000020;
        internal const uint CM_PROB_TRANSLATION_FAILED = 0x00000021;
        internal const uint CM_PROB_NO_SOFTCONFIG = 0x00000022;
        internal const uint CM_PROB_BIOS_TABLE = 0x00000023;
        internal const uint CM_PROB_IRQ_TRANSLATION_FAILED = 0x00000024;
        internal const uint CM_PROB_FAILED_DRIVER_ENTRY = 0x00000025;
        internal const uint CM_PROB_DRIVER_FAILED_PRIOR_UNLOAD = 0x00000026;  /* devloader */
        internal const uint CM_PROB_DRIVER_FAILED_LOAD = 0x00000027;          /* devloader */
        internal const uint CM_PROB_DRIVER_SERVICE_KEY_INVALID = 0x00000028;  /* registry */
        internal const uint CM_PROB_LEGACY_SERVICE_NO_DEVICES = 0x00000029;
        internal const uint CM_PROB_DUPLICATE_DEVICE = 0x0000002A;
        internal const uint CM_PROB_FAILED_POST_START = 0x0000002B;
        internal const uint CM_PROB_HALTED = 0x0000002C;
        internal const uint CM_PROB_PHANTOM = 0x0000002D;
        internal const uint CM_PROB_SYSTEM_SHUTDOWN = 0x0000002E;
        internal const uint CM_PROB_HELD_FOR_EJECT = 0x0000002F;
        internal const uint CM_PROB_DRIVER_BLOCKED = 0x00000030;
        internal const uint CM_PROB_REGISTRY_TOO_LARGE = 0x00000031;

        /// <summary>
        /// One past the highest problem code above: 0x31 is 49, so the count is 50.
        /// </summary>
        internal const uint NUM_CM_PROB = 0x00000032;

        internal const uint BASIC_LOG_CONF = 0x00000000;    /* use basic (required) log conf (if any) */
        internal const uint FILTERED_LOG_CONF = 0x00000001; /* use filtered (required etc) log conf */
        /// <summary>
        /// GetResources tries this kind first, then FORCED_LOG_CONF, then BOOT_LOG_CONF, keeping
        /// the first that yields a configuration handle.
        /// </summary>
        internal const uint ALLOC_LOG_CONF = 0x00000002;    /* use allocated log conf (may not exist) */
        internal const uint BOOT_LOG_CONF = 0x00000003;     /* use boot log conf */
        internal const uint FORCED_LOG_CONF = 0x00000004;   /* use forced config */
        internal const uint OVERRIDE_LOG_CONF = 0x00000005; /* use override log conf */
        /// <summary>
        /// Counts the kinds 0 through 5 above.
        /// </summary>
        internal const uint NUM_LOG_CONF = 0x00000006;      /* number of (different kinds of) log conf */
        internal const uint LOG_CONF_BITS = 0x00000007;     /* number of bits needed to store LOG_CONF types */
        
        // Used by CM_Add_Res_Des, CM_Free_Res_Des, CM_Query_Res_Des, CM_Set_Res_Des

        internal const uint ResType_All = 0x00000000;
        /// <summary>
        /// Shares value 0 with ResType_All; GetResources passes ResType_All to walk descriptors of
        /// every type, then filters them by the resource ID each call returns.
        /// </summary>
        internal const uint ResType_None = 0x00000000;         /* ResType_None (0) is not a valid resource type value */
        internal const uint ResType_Mem = 0x00000001;          /* ResType_Mem (1) Resource type is Memory range */
        internal const uint ResType_IO = 0x00000002;           /* ResType_IO (2) Resource type is I/O port range */
        internal const uint ResType_DMA = 0x00000003;          /* ResType_DMA (3) Resource type is DMA channel numbers */
        internal const uint ResType_IRQ = 0x00000004;          /* ResType_IRQ (4) Resource type is IRQ numbers */
        internal const uint ResType_DoNotUse = 0x00000005;
        internal const uint ResType_BusNumber = 0x00000006;    /* ResType_BusNumber (6) Resource type is bus numbers */
        internal const uint ResType_MAX = 0x00000006;          /* ResType_MAX (6) */
        internal const uint ResType_Ignored_Bit = 0x00008000;     /* ResType_Ignored_Bit (0x8000) Resource ignored bit */
        internal const uint ResType_ClassSpecific = 0x0000FFFF;     /* ResType_ClassSpecific (0x00FFFF) Class specific resources */
        /// <summary>
        /// Same value as ResType_Ignored_Bit.
        /// </summary>
        internal const uint ResType_Reserved = 0x00008000;    /* ResType_Reserved (0x8000) Reserved resource type */
        internal const uint ResType_DevicePrivate = 0x00008001;    /* ResType_DevicePrivate (0x8001) Device private resource */
        internal const uint ResType_PcCardConfig = 0x00008002;     /* ResType_PcCardConfig (0x8002) PCCARD configuration resource */
        internal const uint ResType_MfCardConfig = 0x00008003;     /* ResType_MfCardConfig (0x8003) MF Card configuration resource */

        // From Microsoft SDK\include
        internal const uint SPDRP_FRIENDLYNAME = 0x0000000C;    // FriendlyName (R/W)    
        /// <summary>
        /// Property codes for SetupDiGetDeviceRegistryProperty; BuildDevInfo reads this one and the
        /// three declared around it.
        /// </summary>
        internal const uint SPDRP_DEVICEDESC = 0x00000000;      // DeviceDesc (R/W) 
        internal const uint SPDRP_HARDWAREID = 0x00000001;      // HardwareID (R/W)
        internal const uint SPDRP_DRIVER = 0x00000009;          // Driver (R/W)

        /// <summary>
        /// EnumDevices treats this last error as the normal end of the device list and throws for
        /// any other.
        /// </summary>
        internal const uint ERROR_NO_MORE_ITEMS = 259;
        /// <summary>
        /// Expected from the sizing call in GetDeviceRegistryProperty, which passes a null,
        /// zero-length buffer; any other error means the property is skipped.
        /// </summary>
        internal const uint ERROR_INSUFFICIENT_BUFFER = 122;

        internal const uint SPDIT_COMPATDRIVER = 0x00000002;   // Compatible Driver List
        internal const uint SPDIT_CLASSDRIVER  = 0x00000001;   // Class Installer Driver List
        

        // ********************************************************
        // PInvoke declarations
        // ********************************************************

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, uint Enumerator, IntPtr hwndParent, uint Flags);

        /// <summary>
        /// Releases a set from SetupDiGetClassDevs; both enumerators call it in a finally block, so
        /// the set is freed when iteration ends, throws, or the enumerator is disposed early.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Boolean SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        /// <summary>
        /// When DeviceInfoData is given, only interfaces of that one device are listed;
        /// EnumInterfaces relies on this to pair each interface with the device it belongs to.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Boolean SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, SP_DEVINFO_DATA DeviceInfoData, ref Guid InterfaceClassGuid, uint MemberIndex, SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);

        /// <summary>
        /// CharSet.Auto binds to the Unicode entry point on Windows, which is why EnumInterfaces
        /// reads the device path with PtrToStringAuto.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern Boolean SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, IntPtr DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, ref uint RequiredSize, IntPtr DeviceInfoData);


        [DllImport("setupapi.dll")]
        internal static extern Boolean SetupDiGetDeviceInfoListDetail(IntPtr DeviceInfoSet, IntPtr DeviceInfoSetDetailData);

        /// <summary>
        /// Returns false once MemberIndex passes the last device in the set, which both enumerators
        /// use as their loop end.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Boolean SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, SP_DEVINFO_DATA DeviceInfoData);

        /// <summary>
        /// No CharSet is given, so the class name is marshaled as ANSI; ClassName2Guid passes room
        /// for one GUID.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Boolean SetupDiClassGuidsFromName(string class_name, out Guid result, uint ItemCount, ref uint RequeredSize);

        /// <summary>
        /// No CharSet is given, so the ANSI entry point is used and string properties come back as
        /// single-byte text, which GetDeviceRegistryProperty reads with PtrToStringAnsi.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern Boolean SetupDiGetDeviceRegistryProperty(IntPtr DeviceInfoSet, 
            SP_DEVINFO_DATA DeviceInfoData, 
            uint Property, 
            ref uint PropertyRegDataType, 
            IntPtr PropertyBuffer, 
            uint PropertyBufferSize, 
            ref uint RequiredSize);
    
        // ********************************************************
        [DllImport("cfgmgr32.dll")]
        internal static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint dev_inst, uint ulFlags);


        /// <summary>
        /// Like the other cfgmgr32 imports, returns a CONFIGRET code rather than setting the last
        /// error; BuildDevInfo passes a 1024-byte buffer and reads the ID as ANSI text.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        public static extern uint CM_Get_Device_ID(uint DevInst, IntPtr Buffer, uint BufferLen, uint Flags);

        [DllImport("cfgmgr32.dll")]
        internal static extern uint CM_Free_Log_Conf_Handle(uint Log_Conf);

        [DllImport("cfgmgr32.dll")]
        public static extern uint CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, uint ulFlags);

        /// <summary>
        /// Starting from a log-conf handle or a previous descriptor, yields the next descriptor
        /// handle and its type in pResourceID; GetResources loops until it stops returning
        /// CR_SUCCESS.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        internal static extern uint CM_Get_Next_Res_Des(out uint prdResDes, uint rdResDes, uint ForResource, out uint pResourceID, uint ulFlags);

        /// <summary>
        /// Releases a descriptor handle; GetResources calls it for each descriptor but never for
        /// the log-conf handle, which has its own release call.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        internal static extern uint CM_Free_Res_Des_Handle(uint rdResDes);


        /// <summary>
        /// GetResources checks this size against its 64 KiB buffer before reading the data.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        internal static extern uint CM_Get_Res_Des_Data_Size(out uint pulSize, uint rdResDes, uint ulFlags);

        /// <summary>
        /// Copies the descriptor data into the caller's buffer; GetResources then marshals it
        /// according to the resource type.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        internal static extern uint CM_Get_Res_Des_Data(uint rdResDes, IntPtr Buffer, uint BufferLen, uint ulFlags);

        /// <summary>
        /// ulFlags selects which kind of logical configuration to open, one of the *_LOG_CONF
        /// values above.
        /// </summary>
        [DllImport("cfgmgr32.dll")]
        internal static extern uint CM_Get_First_Log_Conf(out uint plcLogConf, uint dnDevInst, uint ulFlags);
        
        
        [StructLayout(LayoutKind.Sequential)]
        internal class SP_DEVINFO_LIST_DETAIL_DATA
        {
            public uint cbSize = (uint)(Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA)));
            public Guid ClassGuid = Guid.Empty;
            public IntPtr RemoteMachineHandle = (IntPtr)0;
            public short RemoteMachineName = 0;
        }

        /// <summary>
        /// Filled by SetupDiEnumDeviceInterfaces; EnumInterfaces makes a new one per device and
        /// reuses it for each of that device's interfaces.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class SP_DEVICE_INTERFACE_DATA
        {
            public uint cbSize = (uint)(Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA)));
            public Guid InterfaceClassGuid = Guid.Empty;
            public uint Flags = 0;
            public IntPtr Reserved = IntPtr.Zero;
        }

        /// <summary>
        /// Only its header is used: EnumInterfaces copies it into the start of a native buffer so
        /// cbSize is set, then reads the path from offset 4 of that buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 2)]
        internal class SP_DEVICE_INTERFACE_DETAIL_DATA
        {
        	/// <summary>
        	/// In a 32-bit process SizeOf gives 6 here: 4 for the uint plus 2 for the short, with
        	/// Pack = 2.
        	/// </summary>
        	public uint cbSize = (uint)(IntPtr.Size == 8 ? 8 : Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DETAIL_DATA))); // 8-byte packing in a 64-bit process
        	public short DevicePath = 0;
        }

        /// <summary>
        /// Identifies one member of a device information set; DevInst is the devnode handle passed
        /// to the cfgmgr32 calls.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal class SP_DEVINFO_DATA
        {
            /// <summary>
            /// SetupAPI checks this size field before filling the object.
            /// </summary>
            public uint cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            public Guid ClassGuid = Guid.Empty;
            public uint DevInst = 0;
            public IntPtr Reserved = IntPtr.Zero;
        }


        /// <summary>
        /// Interface class GUIDs a caller can pass to EnumInterfaces.
        /// </summary>
        public static Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        public static Guid GUID_DEVINTERFACE_DISK = new Guid("{53f56307-b6bf-11d0-94f2-00a0c91efb8b}");
        public static Guid GUID_DEVINTERFACE_I82930_BULK = new Guid("{00873fdf-61a8-11d1-aa5e-00c04fb1728b}");
        /// <summary>
        /// SetupDiGetClassDevs returns this handle, not zero, on failure, so both enumerators
        /// compare against it.
        /// </summary>
        internal static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        // ------------------------------------------------------------

        public class SetupAPIException : Exception
        {
            /// <summary>
            /// Carries only a message; the methods in this class throw Win32Exception with the last
            /// Win32 error instead.
            /// </summary>
            public SetupAPIException(string value)
                : base(value)
            {
            }
        }


        /// <summary>
        /// Returns the first setup class GUID registered under the name, or Guid.Empty when the
        /// lookup call returns false; sz receives the required count but is not examined.
        /// </summary>
        public static Guid ClassName2Guid(string name)
        {
            Guid guid;
            uint sz = 0;
            bool ret = SetupAPI.SetupDiClassGuidsFromName(name, out guid, 1, ref sz);
            return ret ? guid : Guid.Empty;
        }

        // ------------------------------------------------------------

        public struct DevInterfaceInfo
        {
            /// <summary>
            /// Read from the interface detail buffer as UTF-16 text.
            /// </summary>
            public readonly string DevicePath;
            public readonly Guid InterfaceClassGuid;
            /// <summary>
            /// Full device description from BuildDevInfo, including its resource list.
            /// </summary>
            public readonly DevInfo DevInfo;

            public DevInterfaceInfo(string ADevicePath, Guid AInterfaceClassGuid, DevInfo ADevInfo)
            {
                DevicePath = ADevicePath;
                InterfaceClassGuid = AInterfaceClassGuid;
                DevInfo = ADevInfo;
            }
        }


        /// <summary>
        /// Built by BuildDevInfo. String properties hold an empty string when missing or not text,
        /// while DeviceId, VendorId and ProductId stay null when the device ID call fails.
        /// </summary>
        public struct DevInfo
        {
            /// <summary>
            /// Stores a reference to the SP_DEVINFO_DATA object the enumerator passes for every
            /// index, not a snapshot; ClassGuid and DevInst below are value copies taken when
            /// BuildDevInfo runs.
            /// </summary>
            internal SP_DEVINFO_DATA DevInfoData;
            
            public Guid ClassGuid;
            public string FriendlyName;
            public string Driver;
            public string HardwareId;
            public string Description;
            public string DeviceId;

            /// <summary>
            /// Four characters each, captured from a USB-style device ID; an empty string when the
            /// ID lacks that pattern.
            /// </summary>
            public string VendorId;
            public string ProductId;

            /// <summary>
            /// Devnode handle used for the cfgmgr32 resource and device ID queries.
            /// </summary>
            public uint DevInst;

            /// <summary>
            /// Holds only MemoryResource, IOResource and DMAResource objects, in descriptor order;
            /// empty when no configuration could be opened.
            /// </summary>
            public List<object> Resources;

        }


        // ********************************************************

        public class MemoryResource
        {
            /// <summary>
            /// Only the descriptor header is kept; the ranges that follow it in the native data are
            /// dropped, as in IOResource and DMAResource.
            /// </summary>
            public readonly MEM_DES Mem_Header;
            public MemoryResource(MEM_DES _Mem_Header)
            {
                Mem_Header = _Mem_Header;
            }
        }

        public class IOResource
        {
            public readonly IO_DES IO_Header;

            public IOResource(IO_DES _IO_Header)
            {
                IO_Header = _IO_Header;
            }
        }


        public class DMAResource
        {
            public readonly DMA_DES DMA_Header;
            public DMAResource(DMA_DES _DMA_Header)
            {
                DMA_Header = _DMA_Header;
            }
        }

        /// <summary>
        /// Mirrors the native data as one header followed by one range; the Convert2 methods read
        /// this from the start of the buffer and keep only the header.
        /// </summary>
        internal struct MEM_RESOURCE
        {
            public MEM_DES Mem_Header;
            public MEM_RANGE Mem_Data;
        }

        internal struct IO_RESOURCE
        {
            public IO_DES IO_Header;
            public IO_RANGE IO_Data;
        }

        internal struct DMA_RESOURCE
        {
            public DMA_DES DMA_Header;
            public DMA_RANGE DMA_Data;
        }


        public struct MEM_RANGE
        {
            public ulong MR_Align;
            public uint MR_nBytes;
            public ulong MR_Min;
            public ulong MR_Max;
            public uint MR_Flags;
            public uint MR_Reserved;
        }

        public struct IO_RANGE
        {
            public ulong IOR_Align;
            public uint IOR_nPorts;
            public ulong IOR_Min;
            public ulong IOR_Max;
            public uint IOR_RangeFlags;
            public ulong IOR_Alias;
        }

        public struct DMA_RANGE
        {
            public uint DR_Min;
            public uint DR_Max;
            public uint DR_Flags;
        }

        // ********************************************************

        public struct MEM_DES
        {
            /// <summary>
            /// Number of range entries that follow this header in the native data.
            /// </summary>
            public uint MD_Count;
            public uint MD_Type;
            public ulong MD_Alloc_Base;
            public ulong MD_Alloc_End;
            public uint MD_Flags;
            public uint MD_Reserved;
        }

        public struct IO_DES
        {
            public uint IOD_Count;
            public uint IOD_Type;
            public ulong IOD_Alloc_Base;
            public ulong IOD_Alloc_End;
            public uint IOD_DesFlags;
        }

        public struct DMA_DES
        {
            public uint DD_Count;
            public uint DD_Type;
            public uint DD_Flags;
            public uint DD_Alloc_Chan;
        }

        // ********************************************************

        internal static MemoryResource Convert2MemoryResource(IntPtr buffer)
        {
            // Marshals the buffer filled by CM_Get_Res_Des_Data in GetResources; only the header
            // is passed on.
            MEM_RESOURCE hdr = (MEM_RESOURCE)Marshal.PtrToStructure(buffer, typeof(MEM_RESOURCE));
            return new MemoryResource(hdr.Mem_Header);
        }

        internal static IOResource Convert2IOResource(IntPtr buffer)
        {
            IO_RESOURCE res = (IO_RESOURCE)Marshal.PtrToStructure(buffer, typeof(IO_RESOURCE));
            return new IOResource(res.IO_Header);
        }

        internal static DMAResource Convert2DMAResource(IntPtr buffer)
        {
            DMA_RESOURCE res = (DMA_RESOURCE)Marshal.PtrToStructure(buffer, typeof(DMA_RESOURCE));
            return new DMAResource(res.DMA_Header);
        }

        // ********************************************************

        internal static List<object> GetResources(uint DevInst)
        {
            // Collects converted descriptors; stays empty when the status cannot be read or no
            // configuration opens.
            List<object> rl = new List<object>();

            // One 64 KiB buffer serves every descriptor; a descriptor whose reported size exceeds
            // it is skipped.
            const int BufferLength = 64*1024;
            IntPtr buffer = Marshal.AllocHGlobal(BufferLength);

            uint status;
            uint problem;

            // log_conf and valid carry the first configuration handle found across the three
            // attempts below.
            uint log_conf = 0;
            bool valid = false;



            // The lucky case first
            if (CM_Get_DevNode_Status(out status, out problem, DevInst, 0) == CR_SUCCESS)
            {

                // A device without the problem flag may have an allocated configuration, which is
                // tried first.
                if ((status & DN_HAS_PROBLEM) != DN_HAS_PROBLEM)
                {
                    if (CM_Get_First_Log_Conf(out log_conf, DevInst, ALLOC_LOG_CONF) == CR_SUCCESS)
                        valid = true;
                }
                if (!valid)
                {
                    // Tried whether or not the device reports a problem.
                    if (CM_Get_First_Log_Conf(out log_conf, DevInst, FORCED_LOG_CONF) == CR_SUCCESS)
                        valid = true;
                }


                if (!valid)
                {
                    // Boot configuration is skipped only when the device both has a problem and
                    // that problem is CM_PROB_HARDWARE_DISABLED: with DN_HAS_PROBLEM set, problem
                    // 0x1D skips it while problem 0x0A still tries it.
                    if ((status & DN_HAS_PROBLEM) != DN_HAS_PROBLEM || problem != CM_PROB_HARDWARE_DISABLED)
                    {
                        if (CM_Get_First_Log_Conf(out log_conf, DevInst, BOOT_LOG_CONF) == CR_SUCCESS)
                            valid = true;
                    }
                }



                if (valid)
                {
                    uint rd_next;
                    // rd starts as the log-conf handle, which CM_Get_Next_Res_Des accepts as the
                    // position before the first descriptor.
                    uint rd = log_conf;
                    uint ResourceID;

                    // For two descriptors D1 and D2, the first call gives D1 from log_conf and
                    // frees nothing, the second gives D2 and frees D1, and the third fails,
                    // leaving rd = D2 to be freed after the loop.
                    while (CM_Get_Next_Res_Des(out rd_next, rd, ResType_All, out ResourceID, 0) == CR_SUCCESS)
                    {

                        // The previous descriptor is released once the next handle is in hand; the
                        // log-conf handle is skipped here because CM_Free_Log_Conf_Handle releases
                        // it.
                        if (rd != log_conf)
                            CM_Free_Res_Des_Handle(rd);

                        rd = rd_next;

                        uint Bytes;
                        // The data calls use rd_next, which equals rd after the assignment above.
                        if (CM_Get_Res_Des_Data_Size(out Bytes, rd_next, 0) == CR_SUCCESS)
                        {
                            if (Bytes <= BufferLength)
                            {
                                // Passes the full buffer length; the size check above ensures the
                                // descriptor fits.
                                if (CM_Get_Res_Des_Data(rd_next, buffer, BufferLength, 0) == CR_SUCCESS)
                                {
                                    // IRQ, bus-number and other types are read but not added to
                                    // the list.
                                    switch(ResourceID)
                                    {
                                        case ResType_IO: rl.Add(Convert2IOResource(buffer)); break;
                                        case ResType_Mem: rl.Add(Convert2MemoryResource(buffer)); break;
                                        case ResType_DMA: rl.Add(Convert2DMAResource(buffer)); break;
                                    }
                                }
                            }
                        }
                    }

                    // Releases the last descriptor; rd still equals log_conf only when the walk
                    // found no descriptors.
                    if (rd != log_conf)
                        CM_Free_Res_Des_Handle(rd);

                    CM_Free_Log_Conf_Handle(log_conf);
                }
            }



            // Freed on every path through the method, including when the status call fails.
            Marshal.FreeHGlobal(buffer);

            return rl;
        }

        // ********************************************************

        public static IEnumerable<DevInfo> EnumDevices(Guid guid, uint flags)
        {
            IntPtr hDevInfo = IntPtr.Zero;
            uint MemberIndex = 0;

            // As an iterator, this call and the throw below run on the first MoveNext, not when
            // EnumDevices is called. Enumerator 0 passes a null string, so no enumerator filter
            // applies.
            hDevInfo = SetupDiGetClassDevs(ref guid, 0, IntPtr.Zero, flags);

            if (hDevInfo == INVALID_HANDLE_VALUE)
                throw new Win32Exception(Marshal.GetLastWin32Error());


            try
            {
                // One object is reused for every index and handed to BuildDevInfo each time.
                SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();
                // cbSize must hold the managed size of SP_DEVINFO_DATA for SetupAPI to accept the
                // object.
                devInfoData.cbSize = (uint)Marshal.SizeOf(typeof(SP_DEVINFO_DATA));

                while (SetupDiEnumDeviceInfo(hDevInfo, MemberIndex, devInfoData))
                {
                    // Iteration pauses here with the device set still open; disposing the
                    // enumerator early runs the finally block.
                    yield return BuildDevInfo(hDevInfo, devInfoData);

                    MemberIndex++;
                } ;

                // Reached only after the loop ends; a last error other than ERROR_NO_MORE_ITEMS
                // becomes a Win32Exception.
                if (Marshal.GetLastWin32Error() != ERROR_NO_MORE_ITEMS)
                    throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(hDevInfo);
            }
        }

        // ********************************************************


        internal static string GetDeviceRegistryProperty(IntPtr hDevInfo, SP_DEVINFO_DATA devInfoData, uint prop)
        {
            // The call overwrites this input with the property's actual registry type.
            uint PropRegDataType = REG_SZ; // REG_SZ

            uint RequiredSize = 0;

            // Sizing call: with a null buffer and size 0 it fails and reports RequiredSize and the
            // type.
            SetupDiGetDeviceRegistryProperty(hDevInfo, devInfoData, prop, ref PropRegDataType, IntPtr.Zero, 0, ref RequiredSize);
            // Properties that are missing, or that hold non-string types such as REG_DWORD or
            // binary data, fall through to an empty string.
            if (Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER && (PropRegDataType == REG_SZ || PropRegDataType == REG_MULTI_SZ))
            {
                IntPtr buf = Marshal.AllocHGlobal((int)RequiredSize);

                // The return value is not checked; the buffer has the size just reported.
                SetupDiGetDeviceRegistryProperty(hDevInfo, devInfoData, prop, ref PropRegDataType, buf, RequiredSize, ref RequiredSize);

                // Reads up to the first nul, so for a REG_MULTI_SZ value such as a hardware ID
                // list only the first entry is returned.
                string ret = Marshal.PtrToStringAnsi(buf);

                Marshal.FreeHGlobal(buf);

                return ret;
            }

            return "";
        }


        internal static DevInfo BuildDevInfo(IntPtr hDevInfo, SP_DEVINFO_DATA devInfoData)
        {
            DevInfo devInfo = new DevInfo();

            // Each property costs two SetupAPI calls; missing ones become empty strings.
            devInfo.Description = GetDeviceRegistryProperty(hDevInfo, devInfoData, SPDRP_DEVICEDESC);
            devInfo.DevInst = devInfoData.DevInst;
            devInfo.ClassGuid = devInfoData.ClassGuid;
            devInfo.Driver = GetDeviceRegistryProperty(hDevInfo, devInfoData, SPDRP_DRIVER);
            devInfo.FriendlyName = GetDeviceRegistryProperty(hDevInfo, devInfoData, SPDRP_FRIENDLYNAME);
            devInfo.HardwareId = GetDeviceRegistryProperty(hDevInfo, devInfoData, SPDRP_HARDWAREID);

            // The resource lookup uses only the devnode handle and does not touch the SetupAPI
            // set.
            devInfo.Resources = GetResources(devInfoData.DevInst);

            devInfo.DevInfoData = devInfoData;

            // The device ID is read into a 1024-byte unmanaged buffer as ANSI text.
            const int BufferLength = 1024;
            IntPtr buffer = Marshal.AllocHGlobal(BufferLength);
            if (CM_Get_Device_ID(devInfoData.DevInst, buffer, BufferLength, 0) == CR_SUCCESS)
            {
                devInfo.DeviceId = Marshal.PtrToStringAnsi(buffer);

                // The C# literal yields the pattern USB\\VID_(....)&PID_(....), which matches a
                // literal backslash and then any four characters for each code. It is unanchored,
                // so it matches anywhere in the ID: for USB\VID_1234&PID_ABCD\SERIAL it captures
                // 1234 and ABCD.
                Regex r = new Regex("USB\\\\VID_(....)&PID_(....)");
                Match m = r.Match(devInfo.DeviceId);

                // Groups.Count is 3 for this pattern whether or not it matched, so an ID without
                // the pattern sets both codes to empty strings.
                if (m.Groups.Count == 3)
                {
                    devInfo.VendorId = m.Groups[1].Value;
                    devInfo.ProductId = m.Groups[2].Value;
                }
            }
            // Freed whether or not the ID call succeeded.
            Marshal.FreeHGlobal(buffer);
            return devInfo;
        }

        // ********************************************************

        public static IEnumerable<DevInfo> EnumHDCs()
        {
            // If the name lookup fails, Guid.Empty is passed on as the class GUID; EnumSCSIs below
            // works the same way.
            Guid g = ClassName2Guid("hdc");
            return EnumDevices(g, DIGCF_PRESENT);
        }


        public static IEnumerable<DevInfo> EnumSCSIs()
        {
            Guid g = ClassName2Guid("SCSIAdapter");
            return EnumDevices(g, DIGCF_PRESENT);
        }

        // ********************************************************

        public static IEnumerable<DevInterfaceInfo> EnumInterfaces(Guid guid, uint flags)
        {
            IntPtr hDevInfo = IntPtr.Zero;
            uint MemberIndex = 0;
            uint BufferSize = 0;
            uint DeviceIndex = 0;

            // Forces the GUID to be treated as a device interface class, whatever flags the caller
            // passed.
            flags |= DIGCF_DEVICEINTERFACE;

            hDevInfo = SetupDiGetClassDevs(ref guid, 0, IntPtr.Zero, flags);

            if (hDevInfo == INVALID_HANDLE_VALUE)
                throw new Win32Exception(Marshal.GetLastWin32Error());

            try
            {
                // The outer loop walks devices in the set; the inner loop walks that device's
                // interfaces of the given class.
                SP_DEVINFO_DATA devInfoData = new SP_DEVINFO_DATA();

                while (SetupDiEnumDeviceInfo(hDevInfo, DeviceIndex, devInfoData))
                {
                    // Fresh interface and detail objects are made for each device; the interface
                    // object is refilled for each MemberIndex.
                    SP_DEVICE_INTERFACE_DATA devInterfaceData = new SP_DEVICE_INTERFACE_DATA();
                    SP_DEVICE_INTERFACE_DETAIL_DATA devInterfaceDetailData = new SP_DEVICE_INTERFACE_DETAIL_DATA();

                    MemberIndex = 0;

                    while (SetupDiEnumDeviceInterfaces(hDevInfo, devInfoData, ref guid, MemberIndex, devInterfaceData))
                    {
                        // Sizing call with no buffer: it is expected to fail and set BufferSize,
                        // and a success here is treated as an error and throws.
                        if (SetupDiGetDeviceInterfaceDetail(hDevInfo, devInterfaceData, IntPtr.Zero, 0, ref BufferSize, IntPtr.Zero) == false)
                        {
                            // BufferSize is shared across all interfaces and overwritten by each
                            // sizing call.
                            IntPtr buf = Marshal.AllocHGlobal((int)BufferSize);

                            // Writes cbSize into the first bytes so the detail call accepts the
                            // buffer; the call fills in the rest.
                            Marshal.StructureToPtr(devInterfaceDetailData, buf, false);

                            try
                            {
                                if (SetupDiGetDeviceInterfaceDetail(hDevInfo, devInterfaceData, buf, BufferSize, ref BufferSize, IntPtr.Zero))
                                {
                                    // The path starts right after the 4-byte cbSize, at offset 4
                                    // in both 32-bit and 64-bit processes.
                                    IntPtr pData = buf + Marshal.SizeOf(typeof(uint));
                                    string File = Marshal.PtrToStringAuto(pData);
                                    
                                    // Each interface builds a full DevInfo, including the resource
                                    // walk, even when several interfaces belong to one device.
                                    yield return 
                                        new DevInterfaceInfo(File, devInterfaceData.InterfaceClassGuid, BuildDevInfo(hDevInfo, devInfoData));
                                    
                                }
                                else
                                    throw new Win32Exception(Marshal.GetLastWin32Error());
                            }
                            finally
                            {
                                // Runs after the consumer resumes or disposes the enumerator, so
                                // the buffer stays valid across the yield.
                                Marshal.FreeHGlobal(buf);
                            }
                        }
                        else
                            throw new Win32Exception(Marshal.GetLastWin32Error());

                        MemberIndex++;
                    }

                    DeviceIndex++;
                }
            }
            finally
            {
                // Runs when iteration ends, throws, or the enumerator is disposed.
                SetupDiDestroyDeviceInfoList(hDevInfo);
            }
        }

    }
}
