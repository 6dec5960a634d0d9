/*
 * Translates type names between the host side and the remote side of the link, and resolves host
 * names to loaded Type objects. Pairs registered through AddClassMapping live in one static list.
 * The lookup methods scan that list, treat a registered name with '[]' appended as the matching
 * array name, and let listed simple types and arrays of them pass through unchanged.
 * GetServerClass first maps a name to the host side, then searches Type.GetType, the assembly from
 * InitializeDataAssembly and the assemblies from AddAssembly, in that order, so those loaders must
 * run before lookups that depend on them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Contracts;
using System.Reflection;
using System.Windows.Forms;

namespace Communication
{
    public static class CommunicationClassMapping
    {
        #region Constants
        /// <summary>
        /// Prefix of the InvalidOperationException message that AddClassMapping throws when a name
        /// is already registered.
        /// </summary>
        const string MAPPING_ERROR_MESSAGE =
            "Error during Communication initialization: name duplication of class mapping";
        /// <summary>
        /// Suffix that turns a registered element name into its array name; GetServerClass strips
        /// it again.
        /// </summary>
        public const string ARRAY_BRACKETS = "[]";
        #endregion

        #region Class-Scope Fields
        /// <summary>
        /// Searched second by GetServerClass; stays null until InitializeDataAssembly runs.
        /// </summary>
        static Assembly __DataAssembly = null;
        /// <summary>
        /// Searched last by GetServerClass, in the order the assemblies were added.
        /// </summary>
        static List<Assembly> __OtherAssemblies = new List<Assembly>();
        [DebuggerDisplayAttribute("HostName = {__HostName}, RemoteName = {__RemoteName}")]
        internal class ClassMapping
        {
            readonly string __HostName;
            readonly string __RemoteName;

            internal ClassMapping(string serverName, string clientName)
            {
                if (String.IsNullOrEmpty(serverName))
                    throw new ArgumentException(null, "serverName");
                if (String.IsNullOrEmpty(clientName))
                    throw new ArgumentException(null, "clientName");

                __HostName = serverName;
                __RemoteName = clientName;
            }

            internal string HostName
            {
                get
                {
                    return __HostName;
                }
            }

            internal string RemoteName
            {
                get
                {
                    return __RemoteName;
                }
            }
        }
        /// <summary>
        /// AddClassMapping keeps each name to at most one appearance across both columns.
        /// </summary>
        static List<ClassMapping> __ClassMappings = new List<ClassMapping>();
        /// <summary>
        /// Full names such as 'System.Int32' that are treated as identical on both sides; filled
        /// once by the static constructor.
        /// </summary>
        static readonly List<string> __SimpleTypes = new List<string>();
        #endregion

        #region .ctor
        static CommunicationClassMapping()
        {
            __SimpleTypes.Add(typeof(String).FullName);
            __SimpleTypes.Add(typeof(Char).FullName);
            __SimpleTypes.Add(typeof(Int32).FullName);
            __SimpleTypes.Add(typeof(Byte).FullName);
            __SimpleTypes.Add(typeof(SByte).FullName);
            __SimpleTypes.Add(typeof(Int16).FullName);
            __SimpleTypes.Add(typeof(UInt16).FullName);
            __SimpleTypes.Add(typeof(UInt32).FullName);
            __SimpleTypes.Add(typeof(Int64).FullName);
            __SimpleTypes.Add(typeof(UInt64).FullName);
            __SimpleTypes.Add(typeof(Boolean).FullName);
            __SimpleTypes.Add(typeof(DateTime).FullName);
            __SimpleTypes.Add(typeof(Decimal).FullName);
            __SimpleTypes.Add(typeof(Double).FullName);
            __SimpleTypes.Add(typeof(Guid).FullName);
            __SimpleTypes.Add(typeof(Single).FullName);
            __SimpleTypes.Add(typeof(TimeSpan).FullName);                            
        }
        #endregion

        #region Class-Scope Methods
        /// <summary>
        /// Empties only the mappings; loaded assemblies are kept.
        /// </summary>
        static void Clear()
        {
            __ClassMappings.Clear();
        }

        public static void InitializeDataAssembly(string filename)
        {
            Contract.Requires<System.ArgumentException>(!String.IsNullOrEmpty(filename));

            // The file name is resolved against the application's startup folder, and a later call
            // replaces the assembly loaded before.
            __DataAssembly = Assembly.LoadFrom(System.IO.Path.Combine(Application.StartupPath, filename));            
        }

        public static void AddAssembly(string filename)
        {
            Contract.Requires<System.ArgumentException>(!String.IsNullOrEmpty(filename));
            
            // Resolved against the startup folder like the data assembly. Assemblies accumulate,
            // and adding the same file twice is not filtered out.
            Assembly tmpAssembly = Assembly.LoadFrom(System.IO.Path.Combine(Application.StartupPath, filename));
            if (tmpAssembly != null)
                __OtherAssemblies.Add(tmpAssembly);
        }

        public static void AddClassMapping(string hostName, string remoteName)
        {
            Contract.Requires<System.ArgumentException>(!String.IsNullOrEmpty(hostName));
            Contract.Requires<System.ArgumentException>(!String.IsNullOrEmpty(remoteName));

            // A new name clashes if it already appears in either column. Example: after ('A','B'),
            // adding ('B','C') throws for 'B' and adding ('C','A') throws for 'A'.
            foreach (ClassMapping mapping in __ClassMappings)
            {
                if (mapping.HostName == hostName || mapping.RemoteName == hostName)
                    throw new InvalidOperationException(MAPPING_ERROR_MESSAGE + " - '" + hostName + "'");

                if (mapping.RemoteName == remoteName || mapping.HostName == remoteName)
                    throw new InvalidOperationException(MAPPING_ERROR_MESSAGE + " - '" + remoteName + "'");
            }

            __ClassMappings.Add(new ClassMapping(hostName, remoteName));

        }

        /// <summary>
        /// Simple types and arrays of them map to themselves. Otherwise the first mapping whose
        /// remote name, or remote name plus '[]', matches supplies the host name, and '[]' is kept
        /// for arrays. Example: with ('Srv.Item','Cli.Item') registered, 'Cli.Item[]' gives
        /// 'Srv.Item[]'. An unknown name throws CommunicationException.
        /// </summary>
        public static string GetHostClassName(string clientClassName)
        {
            if (String.IsNullOrEmpty(clientClassName))
                throw new ArgumentException(null, "clientClassName");

            string serverName = null;

            if (IsArrayOfSimpleType(clientClassName) || IsSimpleType(clientClassName))
                serverName = clientClassName;

            // The scan also runs after a simple-type match, so a mapping whose remote name equals
            // a simple type name replaces the pass-through result.
            foreach (ClassMapping mapping in __ClassMappings)
            {
                if (mapping.RemoteName == clientClassName)
                {
                    serverName = mapping.HostName;
                    break;
                }

                string arrayClientClassName = mapping.RemoteName + ARRAY_BRACKETS;
                if (arrayClientClassName == clientClassName)
                {
                    serverName = mapping.HostName + ARRAY_BRACKETS;
                    break;
                }
            }

            if (serverName == null)
                throw new CommunicationException("Class '" + clientClassName + "' is not mapped ");

            return serverName;
        }

        /// <summary>
        /// Works like GetHostClassName in the opposite direction, but returns null for a name that
        /// is neither simple nor mapped, so callers must check the result.
        /// </summary>
        public static string GetRemoteClassName(string serverClassName)
        {
            if (String.IsNullOrEmpty(serverClassName))
                throw new ArgumentException(null, "serverClassName");

            string clientName = null;

            if (IsArrayOfSimpleType(serverClassName) || IsSimpleType(serverClassName))
                clientName = serverClassName;

            foreach (ClassMapping mapping in __ClassMappings)
            {
                if (mapping.HostName == serverClassName)
                {
                    clientName = mapping.RemoteName;
                    break;
                }

                string arrayServerClassName = mapping.HostName + ARRAY_BRACKETS;
                if (arrayServerClassName == serverClassName)
                {
                    clientName = mapping.RemoteName + ARRAY_BRACKETS;
                    break;
                }
            }

            return clientName;
        }


        /// <summary>
        /// Applies the same simple-type, exact-name and array-name checks as GetHostClassName, so
        /// true here means GetHostClassName will succeed for this name.
        /// </summary>
        public static bool HasClientClassName(string clientClassName)
        {
            if (String.IsNullOrEmpty(clientClassName))
                throw new ArgumentException(null, "clientClassName");

            //Parameter could be predefined simple type. In this case return true 
            //because such class (type) is always exists on server (host) side.
            if (IsSimpleType(clientClassName) || IsArrayOfSimpleType(clientClassName))
                return true;

            foreach (ClassMapping mapping in __ClassMappings)
            {
                string arrayClientClassName = mapping.RemoteName + ARRAY_BRACKETS;
                if (mapping.RemoteName == clientClassName || arrayClientClassName == clientClassName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Host-side counterpart of HasClientClassName, matching host names and host names plus
        /// '[]'.
        /// </summary>
        public static bool HasServerClassName(string serverClassName)
        {
            if (String.IsNullOrEmpty(serverClassName))
                throw new ArgumentException(null, "serverClassName");

            //Parameter could be predefined simple type. In this case return true
            //because such class (type) is always exists on remote (client) side.
            if (IsSimpleType(serverClassName) || IsArrayOfSimpleType(serverClassName))
                return true;

            foreach (ClassMapping mapping in __ClassMappings)
            {
                string arrayServerClassName = mapping.HostName + ARRAY_BRACKETS;
                if (mapping.HostName == serverClassName || arrayServerClassName == serverClassName)
                    return true;
            }

            return false;
        }

        public static bool IsSimpleType(string typeName)
        {
            return __SimpleTypes.Contains(typeName);
        }

        /// <summary>
        /// Drops the last two characters of the full name and tests what remains. Example:
        /// 'System.Int32[]' becomes 'System.Int32', which is listed. 'System.Int32[,]' becomes
        /// 'System.Int32[' and gives false.
        /// </summary>
        public static bool IsArrayOfSimpleType(Type type)
        {
            if(type.IsArray)
            {
                string typeName = type.FullName.Substring(0, type.FullName.Length - 2);
                return IsSimpleType(typeName);
            }

            return false;
        }

        /// <summary>
        /// Type.GetType is called so that it returns null instead of throwing. A name it cannot
        /// resolve gives false, and a resolved array type goes through the same strip-and-test as
        /// the Type overload.
        /// </summary>
        public static bool IsArrayOfSimpleType(string typeName)
        {
            if(String.IsNullOrEmpty(typeName))
                throw new ArgumentException(null, "typeName");

            Type type = Type.GetType(typeName, false);
            if(type != null && type.IsArray)
            {
                string subTypeName = type.FullName.Substring(0, type.FullName.Length - 2);
                return IsSimpleType(subTypeName);
            }

            return false;
        }

        /// <summary>
        /// True only when the type is not string, not an array, not a listed simple type, not an
        /// enum and not System.Enum itself. Example: typeof(int) is rejected through IsSimpleType.
        /// </summary>
        public static bool IsObjectType(Type type)
        {
            if (type == null)
                throw new ArgumentNullException("type");

            return 
                typeof(Object).IsAssignableFrom(type) &&
                !typeof(String).IsAssignableFrom(type) &&
                !typeof(Array).IsAssignableFrom(type) &&
                !IsSimpleType(type.FullName) &&
                !type.IsEnum && type != typeof(Enum);
        }

        /// <summary>
        /// Strips a trailing '[]' first, so an array name resolves to the element Type. Example:
        /// 'Cli.Item[]' becomes 'Cli.Item', maps to 'Srv.Item' and is then looked up. An unmapped
        /// name throws from GetHostClassName, and null means no searched place knew the mapped
        /// name.
        /// </summary>
        public static Type GetServerClass(string typeName)
        {
            if (String.IsNullOrEmpty(typeName))
                throw new ArgumentException(null, "typeName");

            Type serverClass = null;
            if (typeName.EndsWith(ARRAY_BRACKETS))
                typeName = typeName.Substring(0, typeName.Length - 2);

            typeName = GetHostClassName(typeName);

            // Without an assembly-qualified name, Type.GetType searches only the calling assembly
            // and the core library, hence the fallbacks below.
            serverClass = Type.GetType(typeName);
            if (serverClass == null)
            {
                serverClass = (__DataAssembly == null) ? null : __DataAssembly.GetType(typeName);

                if (serverClass == null)
                {
                    foreach (Assembly assembly in __OtherAssemblies)
                    {
                        serverClass = assembly.GetType(typeName);
                        if (serverClass != null)
                            break;
                    }
                }
            }

            return serverClass;
        }

        #endregion
    }
}
