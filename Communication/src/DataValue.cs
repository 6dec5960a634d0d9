/*
 * Typed, named value carried in an answer, with an optional reference id. Type and name are
 * required and the value may be null. Equals compares type, name, value and id, and recurses into
 * values that are DataValue arrays, so nested structures compare by content.
 */
using System;
using System.Diagnostics;

namespace Communication
{
    /// <summary>
    /// Represents value of simple type that was sent by server.
    /// This structure is used for passing answers to 
    /// client immediately after function execution.
    /// </summary>
    [DebuggerDisplay("Type = {Type.Name}, Name = {Name}, ReferenceId = {ReferenceId}, Value = {Value.ToString()}")]
    public sealed class DataValue
    {
        public DataValue(Type type, string name, object value)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }

            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            __Type = type;
            __Name = name;
            __Value = value;
        }

        /// <summary>
        /// The extra check fires only when type is exactly System.ValueType; typeof(int) with
        /// reference id 7 passes. The three-argument constructor leaves the id at 0.
        /// </summary>
        public DataValue(Type type, string name, object value, uint referenceId)
            : this(type, name, value)
        {
            if (type == typeof(ValueType) && referenceId > 0)
            {
                throw new ArgumentException(null, "type/referenceId");
            }
            
            __ReferenceId = referenceId;
        }

        public Type Type { get { return (__Type); } }
        public String Name { get { return __Name; } }
        public Object Value { get { return __Value; } }
        public UInt32 ReferenceId { get { return __ReferenceId; } }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return (false);
            }

            var objT = (DataValue)obj;

            // Type objects are compared by reference first; Equals is the fallback when they
            // differ.
            if (__Type != objT.__Type)
            {
                if (ReferenceEquals(__Type, null) || __Type.Equals(objT.__Type) == false)
                {
                    return (false);
                }
            }

            if (__Name == null)
            {
                if (objT.__Name != null)
                {
                    return (false);
                }
            }
            else
            {
                if (__Name.Equals(objT.__Name) == false)
                {
                    return (false);
                }
            }

            // When both values are DataValue arrays they are compared element by element, so two
            // distinct arrays holding equal entries count as equal. Arrays of other types fall to
            // the branch below and need the same reference or their own Equals.
            var valueArray = __Value as DataValue[];
            var paramValueArray = objT.__Value as DataValue[];

            if (valueArray != null && paramValueArray != null)
            {
                if (valueArray.Length != paramValueArray.Length)
                {
                    return(false);
                }
                for (int i = 0; i < valueArray.Length; i++)
                {
                    if (valueArray[i].Equals(paramValueArray[i]) == false)
                    {
                        return (false);
                    }
                }
            }
            else if (__Value != objT.__Value)
            {
                // The != above compares object references, so two separately boxed ints of 5
                // differ there, reach Equals, and compare equal. A null value on this side with a
                // non-null one on the other is unequal.
                if (ReferenceEquals(__Value, null) || __Value.Equals(objT.__Value) == false)
                {
                    return (false);
                }
            }
            

            if (__ReferenceId != objT.__ReferenceId)
            {
                return (false);
            }

            return (true);
        }

        readonly Type __Type;

        readonly string __Name;
        readonly object __Value;
        readonly UInt32 __ReferenceId;
    }
}
