/*
 * Stores System.Type values as their SaveIt type-name string, and on load resolves that string
 * with Type.GetType, which yields null for names it can't resolve.
 */
using System;

namespace SaveIt.TypeSerializer
{
    public class MonoTypeSerializer : ITypeSerializer
    {
        public virtual bool IsUsable(Type type)
        {
            // IsAssignableFrom is needed because runtime type objects are instances of subclasses
            // of Type, not of Type itself.
            return typeof(Type).IsAssignableFrom(type);
        }

        public virtual void Serialize(object what, SaveContext context)
        {
            context.Save(((Type)what).GetSaveItTypeName());
        }

        public virtual void Deserialize(Type type, LoadContext context)
        {
            string name = context.Load<string>();
            context.CurrentInstance = Type.GetType(name);
        }
    }
}
