/*
 * Converts between a CommandPacket, whose parameters are live objects, and a DataPacket, whose
 * values are trees of DataValue built by reflection. TransformToDataPacket passes each parameter
 * to TransformToDataValue, which recurses into instance fields and array elements and gives each
 * tracked object, array and string a reference id that is numbered within the packet.
 * TransformToCommandPacket runs the reverse through TransformFromDataValue, rebuilding instances
 * and resolving ids through a map that fills as objects are created. Both reference maps are
 * instance state reset at the start of each public call, while the reflection caches persist for
 * the adapter's lifetime.
 */
namespace Communication
{
    using System;
    using System.Collections.Generic;
    using Communication.Services;
    using System.Reflection;

    /// <summary> The command packet adapter. </summary>
    public sealed class CommandPacketAdapter
    {
        #region Constructors

        /// <summary> Initializes a new instance of the <see cref="CommandPacketAdapter"/> command packet adapter. </summary>
        public CommandPacketAdapter()
        {
            // The reference maps are cleared per packet by the public methods; the two caches
            // below are never cleared.
            __ObjectToReferenceIdMap = new Dictionary<object, uint>();
            __ReferenceIdToObjectMap = new Dictionary<uint, object>();

            __TypeWithFieldToFieldInfoMap = new Dictionary<TypeWithFieldName, FieldInfo>();
            __AssemblyWithTypeNameToTypeMap = new Dictionary<AssemblyWithTypeName, Type>();
        }

        #endregion

        #region Constants

        private const string SYSTEM_OBJECT_TYPE_NAME = "System.Object";

        #endregion

        #region Fields

        /// <summary>
        /// Writer side: object to id for each tracked value already emitted in the current packet;
        /// the default equality comparer is used, so two equal strings share one id.
        /// </summary>
        private readonly Dictionary<object, uint> __ObjectToReferenceIdMap;
        /// <summary>
        /// Reader side: id to the instance already rebuilt for it in the current packet.
        /// </summary>
        private readonly Dictionary<uint, object> __ReferenceIdToObjectMap;
        /// <summary>
        /// Next id to hand out; reset to 1 per packet so that 0 can mean "not shared".
        /// </summary>
        private uint                              __CurrentReferenceId;
        
        /// <summary>
        /// Caches GetFieldInfo results, null included for fields not found, keyed by type and field
        /// name.
        /// </summary>
        private readonly Dictionary<TypeWithFieldName, FieldInfo> __TypeWithFieldToFieldInfoMap;
        private readonly Dictionary<AssemblyWithTypeName, Type>   __AssemblyWithTypeNameToTypeMap;

        #endregion

        #region Private Methods

        /// <summary>
        /// Rebuilds a value depth-first, in the same order the writer emitted it, so the first
        /// occurrence of a shared object, which carries the content, is rebuilt before later
        /// occurrences, which carry only its id.
        /// </summary>
        private object TransformFromDataValue(DataValue dataValue)
        {
            var objectType = dataValue.Type;

            object result;
            // A hit means the id was registered earlier in this packet; for two equal string
            // parameters the second arrives as id 1 with a null value and gets back the string
            // stored under 1. Id 0 is never stored, so unshared values miss here.
            if (__ReferenceIdToObjectMap.TryGetValue(dataValue.ReferenceId, out result))
            {
                return result;
            }

            // No value and no id is a plain null.
            if (dataValue.Value == null && dataValue.ReferenceId == 0)
            {
                return null;
            }

            // Activator.CreateInstance needs a parameterless constructor. The instance is
            // registered before its fields are filled so a field that refers back to it, directly
            // or through a cycle, resolves to this same instance; with a null child list it stays
            // unregistered and keeps default field values.
            if (CommunicationClassMapping.IsObjectType(objectType))
            {
                result = Activator.CreateInstance(objectType);

                var values = CastToDataValues(dataValue);
                if (values != null)
                {
                    TryAddToReferenceObjectMap(dataValue, result);
                    foreach (DataValue childDataValue in values)
                    {
                        CreateObjectProperty(result, objectType, childDataValue);
                    }
                }
            }
            else if (typeof(Array).IsAssignableFrom(objectType))
            {
                // The array is registered before its elements are rebuilt, for the same reason as
                // objects; its length comes from the child list.
                var elementType = objectType.GetElementType();

                DataValue[] values = CastToDataValues(dataValue);
                var array = Array.CreateInstance(elementType, values.Length);
                TryAddToReferenceObjectMap(dataValue, array);

                for (int i = 0; i < values.Length; i++)
                {
                    DataValue dVal = values[i];
                    object dataValueResult = TransformFromDataValue(dVal);
                    array.SetValue(dataValueResult, i);
                }

                result = array;
            }
            else if (typeof(String).IsAssignableFrom(objectType))
            {
                // Registered so later values carrying the same id get this string.
                result = dataValue.Value;
                TryAddToReferenceObjectMap(dataValue, result);
            }
            else if (objectType.IsEnum)
            {
                // Fix for MONO platform
                result = Enum.Parse(objectType, (string)dataValue.Value);
            }
            else
            {
                // Primitives and other values pass through unchanged and are not registered.
                result = dataValue.Value;
            }

            return result;
        }

        /// <summary>
        /// Only positive ids are shared; the indexer overwrites an existing entry instead of
        /// throwing on a repeated id.
        /// </summary>
        private void TryAddToReferenceObjectMap(DataValue dataValue, object result)
        {
            if (0 < dataValue.ReferenceId)
            {
                __ReferenceIdToObjectMap[dataValue.ReferenceId] = result;
            }
        }

        /// <summary>
        /// Matches the child's Name to a field of objectType, rebuilds the child recursively and
        /// writes it into the parent; an unknown name aborts with a CommunicationException naming
        /// both the field and the type.
        /// </summary>
        private void CreateObjectProperty(object parentObject, Type objectType, DataValue childDataValue)
        {
            FieldInfo fieldInfo = GetFieldInfo(objectType, childDataValue);
            
            if (fieldInfo == null)
            {
                throw new CommunicationException("Field '" + 
                    childDataValue.Name + "' is not found in type '" +
                    objectType.Name + "'");
            }
            
            object val = TransformFromDataValue(childDataValue);
            fieldInfo.SetValue(parentObject, val);
        }

        /// <summary>
        /// A null Value casts to null; a value that is not a DataValue array turns the cast failure
        /// into a CommunicationException that keeps the original as its inner exception.
        /// </summary>
        private static DataValue[] CastToDataValues(DataValue dataValue)
        {
            try
            {
                return (DataValue[])dataValue.Value;
            }
            catch (InvalidCastException e)
            {
                throw new CommunicationException(e.Message, e);
            }
        }

        private Type GetTypeFromAssembly(System.Reflection.Assembly assembly, string typeName)
        {
            Type result;
            var neededKey = new AssemblyWithTypeName(assembly, typeName);
            if (!__AssemblyWithTypeNameToTypeMap.TryGetValue(neededKey, out result))
            {
                result = assembly.GetType(typeName);
                __AssemblyWithTypeNameToTypeMap[neededKey] = result;
            }
            
            return result;
        }

        private Type GetTypeFromAssemblyWithoutError(System.Reflection.Assembly assembly, string objectTypeName)
        {
            Type result = null;
            
            var neededKey = new AssemblyWithTypeName(assembly, objectTypeName);
            if (!__AssemblyWithTypeNameToTypeMap.TryGetValue(neededKey, out result))
            {
                result = assembly.GetType(objectTypeName, false);
                __AssemblyWithTypeNameToTypeMap[neededKey] = result;
            }
            
            return result;            
        }

        /// <summary>
        /// Looks up an instance field by name, trying non-public before public, and caches what it
        /// finds, null included, so a missing field is reflected on only once per type.
        /// </summary>
        private FieldInfo GetFieldInfo(Type objectType, DataValue childDataValue)
        {
            FieldInfo result = null;
            var fieldName = childDataValue.Name;
            var neededKey = new TypeWithFieldName(objectType, fieldName);

            if (!__TypeWithFieldToFieldInfoMap.TryGetValue(neededKey, out result))
            {
                result = objectType.GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance);
                if (result == null)
                {
                    result = objectType.GetField(fieldName, BindingFlags.Public | BindingFlags.Instance);
                }
                __TypeWithFieldToFieldInfoMap[neededKey] = result;
            }

            return result;
        }

        /// <summary>
        /// Dictionary.Add throws if the object already has an id, so callers check the map first;
        /// with the counter at 1 the first tracked object gets 1 and the counter moves to 2.
        /// </summary>
        private uint GetAndIncreaseReferenceId(object @object)
        {
            uint result = __CurrentReferenceId;
            __ObjectToReferenceIdMap.Add(@object, result);
            __CurrentReferenceId++;

            return result;
        }

        /// <summary>
        /// Emits one DataValue per instance field, public or not, named after the field so
        /// GetFieldInfo can match it on the way back. A non-null field is typed by its runtime
        /// type, so a subclass instance is rebuilt as that subclass; a null field falls back to the
        /// declared field type.
        /// </summary>
        private object TransformObjectToDataValueArray(object @object, Type objectType)
        {
            FieldInfo[] objectFields = objectType.GetFields(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            var dataValueList = new List<DataValue>(objectFields.Length);

            foreach (FieldInfo fieldInfo in objectFields)
            {
                var fieldValue = fieldInfo.GetValue(@object);
                Type fieldValueType = fieldValue == null ? fieldInfo.FieldType : fieldValue.GetType();

                DataValue dataVal = TransformToDataValue(fieldValue, fieldValueType, fieldInfo.Name);
                dataValueList.Add(dataVal);
            }

            return dataValueList.ToArray();
        }

        /// <summary>
        /// Elements carry an empty name. The type starts as the array's element type and switches
        /// to each non-null element's runtime type, which then also applies to later nulls; for
        /// object[] { 5, null } both entries are typed Int32, and the null one still reads back as
        /// null because it has no value and no id.
        /// </summary>
        private object TransformArrayToDataValueArray(object @object)
        {
            var array = (Array)@object;
            var dataValueList = new List<DataValue>(array.Length);
            Type elementType = array.GetType().GetElementType();

            foreach (object element in array)
            {
                if (element != null)
                {
                    Type elemType = element.GetType();
                    if (elementType != elemType)
                    {
                        elementType = elemType;
                    }
                }

                DataValue dVal = TransformToDataValue(element, elementType, string.Empty);
                dataValueList.Add(dVal);
            }

            return dataValueList.ToArray();
        }

        /// <summary>
        /// Turns one value into a DataValue and assigns reference ids. A new object's id is
        /// recorded before its fields are walked, so a field pointing back to it is found in the
        /// map and written as an id only, which keeps cycles from recursing forever.
        /// </summary>
        private DataValue TransformToDataValue(object @object, Type objectType, string name)
        {
            if (objectType == null)
            {
                throw new ArgumentNullException("objectType");
            }
            
            uint referenceId = 0;
            object value = @object;

            if (@object != null)
            {
                // Only values that are reference types by both declared and runtime type are
                // tracked, so boxed value types and structs are copied out in full each time.
                bool shouldBeStored = !objectType.IsValueType && !@object.GetType().IsValueType;
                // A repeat goes out as its id with a null value; the reader resolves it from the
                // instance it built at the first occurrence.
                if (shouldBeStored && __ObjectToReferenceIdMap.ContainsKey(@object))
                {
                    referenceId = __ObjectToReferenceIdMap[@object];
                    value = null;
                }

                // Ids start at 1, so 0 here means the value was not seen before.
                if (referenceId == 0)
                {
                    if (CommunicationClassMapping.IsObjectType(objectType))
                    {
                        // The id is taken before the fields are walked so that cycles resolve.
                        if (shouldBeStored) referenceId = GetAndIncreaseReferenceId(@object);
                        value = TransformObjectToDataValueArray(@object, objectType);
                    }
                    else if (typeof(Array).IsAssignableFrom(objectType))
                    {
                        // Arrays and strings get an id whenever they are new, so a duplicate of
                        // either is sent in full only once.
                        referenceId = GetAndIncreaseReferenceId(@object);
                        value = TransformArrayToDataValueArray(@object);
                    }
                    else if (typeof(String).IsAssignableFrom(objectType))
                    {
                        referenceId = GetAndIncreaseReferenceId(@object);
                    }
                }                
            }

            // Primitives and enums reach here with their own value and id 0.
            return new DataValue(objectType, name, value, referenceId);
        }

        #endregion

        #region TypeWithFieldName

        /// <summary>
        /// Cache key pairing a type with a field name; the hash XORs both parts, using 0 for a null
        /// part, and equality is the struct's default field-by-field comparison.
        /// </summary>
        private struct TypeWithFieldName
        {
            private Type __type;
            private string __field;

            public Type Type
            {
                get { return __type; }
                set { __type = value; }
            }

            public string Field
            {
                get { return __field; }
                set { __field = value; }
            }

            public TypeWithFieldName(Type type, string field)
            {
                __type = type;
                __field = field;
            }

            public override int GetHashCode()
            {
                return (__type == null ? 0 : __type.GetHashCode()) ^ (__field == null ? 0 : __field.GetHashCode());
            }
        }

        #endregion

        #region AssemblyWithTypeName
        /// <summary>
        /// Key of the same shape for an assembly and a type name.
        /// </summary>
        private struct AssemblyWithTypeName
        {
            private Assembly __assembly;
            private string __typeName;

            public Assembly Assembly
            {
                get { return __assembly; }
                set { __assembly = value; }
            }

            public string TypeName
            {
                get { return __typeName; }
                set { __typeName = value; }
            }

            public AssemblyWithTypeName(Assembly assembly, string typeName)
            {
                __assembly = assembly;
                __typeName = typeName;
            }

            public override int GetHashCode()
            {
                return (__assembly == null ? 0 : __assembly.GetHashCode()) ^ (__typeName == null ? 0 : __typeName.GetHashCode());
            }
        }



        #endregion

        #region Public Methods

        /// <summary>
        /// Clears only the id map, so ids never resolve across packets, then rebuilds each
        /// top-level value in order; the header fields are copied unchanged.
        /// </summary>
        public CommandPacket TransformToCommandPacket(DataPacket dataPacket)
        {
            if (dataPacket == null) throw new ArgumentNullException("dataPacket");

            var parameters = new List<object>(dataPacket.DataValues.Length);
            __ReferenceIdToObjectMap.Clear();

            foreach (DataValue dataValue in dataPacket.DataValues)
            {
                var dataValueResult = dataValue.Value == null && dataValue.ReferenceId == 0 ? null : TransformFromDataValue(dataValue);
                parameters.Add(dataValueResult);
            }

            var result = new CommandPacket(
                dataPacket.CommandName,
                dataPacket.ControllerIndex,
                dataPacket.ChannelIndex,
                dataPacket.DeviceIndex,
                dataPacket.IsException,
                parameters.ToArray());

            return result;
        }

        /// <summary>
        /// Resets the object map and the counter so that each packet numbers its shared objects
        /// from 1.
        /// </summary>
        public DataPacket TransformToDataPacket(CommandPacket commandPacket)
        {
            if (commandPacket == null) throw new ArgumentNullException("commandPacket");

            __ObjectToReferenceIdMap.Clear();
            __CurrentReferenceId = 1;

            var dataValues = new List<DataValue>(commandPacket.Parameters.Length);

            bool isException = commandPacket.IsException;

            try
            {

                foreach (object @object in commandPacket.Parameters)
                {
                    if (@object == null)
                    {
                        // A null parameter becomes an object-typed value with no content.
                        dataValues.Add(new DataValue(typeof(object), string.Empty, null));
                    }
                    else
                    {
                        var objectType = @object.GetType();
                        DataValue dataValue = TransformToDataValue(@object, objectType, string.Empty);
                        dataValues.Add(dataValue);
                    }
                }

            }
            catch (Exception ex)
            {
                // Any failure during conversion discards the partial values and sends a single
                // exception value with IsException set, so the caller gets a packet rather than an
                // exception.
                isException = true;
                dataValues.Clear();
                dataValues.Add(CommunicationHelper.CreateExceptionDataValue(ex));
            }

            var result = new DataPacket(
                commandPacket.CommandName,
                commandPacket.ControllerIndex,
                commandPacket.ChannelIndex,
                commandPacket.DeviceIndex,
                isException,
                dataValues.ToArray());

            return result;
        }

        #endregion
    }
}
