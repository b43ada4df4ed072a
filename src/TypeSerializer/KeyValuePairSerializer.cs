/*
 * Serializes KeyValuePair values of any closed type by reading their Key and Value properties
 * through reflection and saving them under those names. On load, the pair is built only once both
 * the Key and Value callbacks have delivered, and only if no instance exists yet, through the
 * constructor taking key and value.
 */
using System;
using System.Collections.Generic;

namespace SaveIt.TypeSerializer
{
    public class KeyValuePairSerializer : ITypeSerializer
    {
        public bool IsUsable(Type type)
        {
            // Only closed generic types built from KeyValuePair<,> qualify; non-generic types
            // return false without a lookup.
            if (type.IsGenericType)
            {
                Type generic = type.GetGenericTypeDefinition();
                return generic == typeof(KeyValuePair<,>);
            }
            else
            {
                return false;
            }
        }

        public void Serialize(object what, SaveContext context)
        {
            var type = what.GetType();
            System.Reflection.PropertyInfo keyProperty = type.GetProperty("Key");
            System.Reflection.PropertyInfo valueProperty = type.GetProperty("Value");

            context.Save(keyProperty.GetValue(what, null), "Key");
            context.Save(valueProperty.GetValue(what, null), "Value");
        }

        public void Deserialize(Type type, LoadContext context)
        {
            // The Value load is nested inside the Key callback, so both values are in scope when
            // the constructor runs.
            context.Load("Key", (key) =>
                context.Load("Value", (value) =>
                    {
                        if (context.CurrentInstance == null)
                        {
                            context.CurrentInstance = Activator.CreateInstance(type, key, value);
                        }
                    }
                )
            );
        }
    }
}
