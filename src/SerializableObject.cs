using System;
using System.Collections.Generic;
using UnityEngine;
using SaveIt.TableSerializer;

namespace SaveIt
{
    /// <summary>
    /// Class to store information needed to serialize and deserialize the objects referenced in a SaveIt call.
    /// </summary>
    [Serializable]
    public class SerializableObject
    {
        /// <summary>
        /// Unique ID of the object.
        /// </summary>
        public int Id;

        /// <summary>
        /// Name of the object's type.
        /// </summary>
        public string TypeName;

        /// <summary>
        /// Properties that can be used to restore the object. (Variable name, Value, Value type)
        /// </summary>
        public List<Property> Properties = new List<Property>();

        /// <summary>
        /// Objects that reference this object.
        /// </summary>
        public List<int> ReferencedBy = new List<int>();


        /// <summary>
        /// Default constructor for Serialization purposes.
        /// </summary>
        public SerializableObject()
        {
        }

        /// <summary>
        /// Quickly setup an instance.
        /// </summary>
        /// <param name="typeName">Name of the associated type.</param>
        /// <param name="id">Unique ID of this instance.</param>
        public SerializableObject(string typeName, int id)
        {
            this.Id = id;
            this.TypeName = typeName;
        }
    }
}
