/*
 * Handles strings and primitive types, saving the value itself and, on load, reading the next
 * slot's value and setting it as the current entry's instance.
 */
using System;
using UnityEngine;

namespace SaveIt.TypeSerializer
{
    public class PrimitiveSerializer : ITypeSerializer
    {
        public virtual bool IsUsable(Type type)
        {
            return type == typeof(string) || type.IsPrimitive;
        }

        public virtual void Serialize(object what, SaveContext context)
        {
            context.Save<object>(what);
        }

        public virtual void Deserialize(Type type, LoadContext context)
        {
            context.CurrentInstance = context.Load();
        }
    }
}
