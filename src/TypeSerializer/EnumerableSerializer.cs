/*
 * Saves any non-string enumerable as named elements "0", "1", … followed by a "[Count]" entry. It
 * restores lists and dictionaries by reading that count, loading each element through a callback,
 * and adding them all once every one has arrived. Dictionaries round-trip through their enumerated
 * entries, which reflection splits back into key and value.
 */
using System;
using System.Collections;
using System.Reflection;

namespace SaveIt.TypeSerializer
{
    /// <summary>
    /// A serializer which serializes any enumerable type (e.g. List, IList, IDictionary etc.)
    /// </summary>
    public class EnumerableSerializer : ITypeSerializer
    {
        public bool IsUsable(Type type)
        {
            // Looked up by name, so any type with an interface named IEnumerable matches. Strings
            // are left to PrimitiveSerializer.
            return type != typeof(string) && type.GetInterface("IEnumerable") != null;
        }

        public void Serialize(object what, SaveContext context)
        {
            IEnumerable enumerable = (what as IEnumerable);

            int i = 0;
            foreach (var item in enumerable)
            {
                context.Save(item, i.ToString());
                i++;
            }
            // The count is written after the elements but read first on load; this works because
            // entries are looked up by name.
            context.Save(i, "[Count]");
        }

        public void Deserialize(Type type, LoadContext context)
        {
            //create list
            object instance = context.CurrentInstance;
            if (context.CurrentInstance == null)
            {
                // Uses the parameterless constructor. An instance already set in the context is
                // filled instead.
                instance = Activator.CreateInstance(type);
                context.CurrentInstance = instance;
            }
            var count = context.Load<int>("[Count]");
            if (count < 0)
                throw new SaveItInvalidDataException("Invalid element count: " + count);

            object[] rawValues = new object[count];
            int loadCount = 0;
            Action onFinishedLoading = () =>
            {
                // Instances that are neither IList nor IDictionary get no elements added.
                if (instance is IList)
                {
                    var list = instance as IList;
                    for (int i = 0; i < count; i++)
                    {
                        // Added in index order, so a list saved as a, b, c comes back as a, b, c
                        // after any items the instance already held.
                        list.Add(rawValues[i]);
                    }
                }
                else if (instance is IDictionary)
                {
                    var dict = instance as IDictionary;

                    for (int i = 0; i < count; i++)
                    {
                        // Each element is an enumerated dictionary entry, for example a
                        // KeyValuePair or a DictionaryEntry. Its concrete type is not known here,
                        // so Key and Value are read by reflection.
                        var rawType = rawValues[i].GetType();
                        var keyProperty = rawType.GetProperty("Key");
                        var valueProperty = rawType.GetProperty("Value");
                        var key = keyProperty.GetValue(rawValues[i], null);
                        var value = valueProperty.GetValue(rawValues[i], null);

                        dict.Add(key, value);
                    }
                }
            };

            for (int i = 0; i < count; i++)
            {
                // Copies the index so each callback writes to its own slot.
                int index = i;
                context.Load(i.ToString(), result =>
                {
                    rawValues[index] = result;
                    loadCount++;
                    if (loadCount == count)
                    {
                        onFinishedLoading();
                    }
                });
            }

            //handle zero-length arrays immediately instead of in the loop above
            if (count == 0)
            {
                onFinishedLoading();
            }
        }
    }
}
