using System;
using UnityEngine;
using SaveIt.TableSerializer;

namespace SaveIt
{
    /// <summary>
    /// A stored property held by a serialized table
    /// </summary>
    [Serializable]
    public class Property
    {
        public string Name;
        /// <summary>
        /// Value can be any object, so what it holds depends on the type named in TypeName.
        /// </summary>
        public object Value;
        public string TypeName;

        /// <summary>
        /// Default constructor for Serialization purposes
        /// </summary>
        public Property()
        {
        }

        /// <summary>
        /// Creates a property instance
        /// </summary>
        /// <param name="name">Name of the Property</param>
        /// <param name="value">Value stored in the property</param>
        /// <param name="typeName">The C# type name (or assembly name) of the property</param>
        public Property(string name, object value, string typeName)
        {
            Name = name;
            Value = value;
            TypeName = typeName;
        }

        public override string ToString()
        {
            return string.Format("'{0}': {1} ({2})", Name, Value, TypeName);
        }
    }
}
