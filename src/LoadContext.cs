/*
 * Rebuilds object graphs from a table of serialized objects that a table serializer supplies. The
 * constructor reads the whole table once, wraps each record in a TableEntry with no object yet,
 * and pushes the first entry as the root. Named Load calls look the name up among the properties
 * of the entry on top of objectStack. Plain values come back as stored, while types that need a
 * table entry hold an integer id that is resolved, pushed and handed to the first usable type
 * serializer, which fills CurrentInstance. Built entries are reused from cache, and deferred types
 * get their value later through OnLoaded callbacks that the CurrentInstance setter runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using UnityEngine;

namespace SaveIt
{
    public class LoadContext : ContextBase
    {
        /// <summary>
        /// One entry per serialized object, in table order; the first is the root, and loads by id
        /// find entries by SerializableObject.Id rather than by position.
        /// </summary>
        internal List<TableEntry> objectTable;

        /// <summary>
        /// Raised with the loaded value, or null, only for loads made while the root alone is on
        /// the stack (see FireLoadCompleted).
        /// </summary>
        public Action<object> LoadCompleted;

        public static LoadContext FromUnbufferedFile(string path)
        {
            throw new SaveItInvalidOperationException("Not supported in this version.");
        }

        public static LoadContext FromUnbufferedFile(string path, ResourceEntry[] resourceEntries)
        {
            throw new SaveItInvalidOperationException("Not supported in this version.");
        }

        /// <summary>
        /// Each factory picks a TableSerializer source and delegates to the two-argument
        /// constructor, so the data is read at construction; the overloads without resourceEntries
        /// pass null.
        /// </summary>
        public static LoadContext FromFile(string path)
        {
            return new LoadContext(new TableSerializer.File(path), null);
        }

        public static LoadContext FromFile(string path, ResourceEntry[] resourceEntries)
        {
            return new LoadContext(new TableSerializer.File(path), resourceEntries);
        }

        public static LoadContext FromPlayerPrefs(string name)
        {
            return new LoadContext(new TableSerializer.PlayerPrefs(name), null);
        }

        public static LoadContext FromPlayerPrefs(string name, ResourceEntry[] resourceEntries)
        {
            return new LoadContext(new TableSerializer.PlayerPrefs(name), resourceEntries);
        }

        public static LoadContext FromWeb(string url)
        {
            return new LoadContext(new TableSerializer.Web(url), null);
        }

        public static LoadContext FromWeb(string url, ResourceEntry[] resourceEntries)
        {
            return new LoadContext(new TableSerializer.Web(url), resourceEntries);
        }

        public static LoadContext FromWeb(WWW www)
        {
            return new LoadContext(new TableSerializer.Web(www), null);
        }

        public static LoadContext FromWeb(WWW www, ResourceEntry[] resourceEntries)
        {
            return new LoadContext(new TableSerializer.Web(www), resourceEntries);
        }

        public static LoadContext FromStream(MemoryStream stream)
        {
            return new LoadContext(new TableSerializer.Memory(stream), null);
        }

        public static LoadContext FromStream(MemoryStream stream, ResourceEntry[] resourceEntries)
        {
            return new LoadContext(new TableSerializer.Memory(stream), resourceEntries);
        }

        public LoadContext(ITableSerializer tableSerializer)
            : this(tableSerializer, null)
        {
        }

        /// <summary>
        /// Reads the table here, once, so a failing source throws from the constructor, and later
        /// loads only walk the in-memory entries.
        /// </summary>
        public LoadContext(ITableSerializer tableSerializer, ResourceEntry[] resourceEntries)
            : base(tableSerializer, resourceEntries)
        {
            var table = this.tableSerializer.Deserialize();

            // Every entry starts with a null Object, which LoadTableEntry and WaitForLoad treat as
            // "not built yet".
            objectTable = table.Content
                .Select(entry => new TableEntry(null, entry))
                .ToList();

            // Set top for loading
            objectStack.Push(objectTable.First());
        }

        public LoadContext()
            : this((ITableSerializer)null, null)
        {
        }

        public LoadContext(string dataPath, ResourceEntry[] resourceEntries)
            : this(new TableSerializer.Smart(dataPath), resourceEntries)
        {
        }

        public LoadContext(string dataPath)
            : this(dataPath, null)
        {
        }

        public bool IsDeferredType<T>()
        {
            return IsDeferredType(typeof(T));
        }

        /// <summary>
        /// A type counts as deferred when a registered deferred type is assignable from it, so
        /// subclasses match, or when GetCustomAttributes with inherit set to true finds
        /// DeferredLoadAttribute on it.
        /// </summary>
        public bool IsDeferredType(Type type)
        {
            return DeferredLoadingTypes.Any(deferredLoadingType => deferredLoadingType.IsAssignableFrom(type)) ||
                type.GetCustomAttributes(typeof(DeferredLoadAttribute), true).Length > 0;
        }

        /// <summary>
        /// Determines weither the value is deferred.
        /// Will only work during a load operation
        /// </summary>
        /// <param name="name">Name of the value</param>
        /// <returns></returns>
        public bool IsDeferredValue(string name)
        {
            // Works only while an entry is on the stack; the name is searched in that entry's
            // properties alone.
            var table = objectStack.Count == 0 ? null : objectStack.Peek();
            var prop = table.SerializableObject.Properties
                .FirstOrDefault(property => property.Name == name);

            if (prop == null)
            {
                throw new SaveItInvalidOperationException("Property with name '" + name + "' was not found.");
            }

            // A null stored value is never deferred, so callers load it directly and receive null.
            if (prop.Value == null)
            {
                return false;
            }

            // The decision uses the stored type name, not the type of the member being filled.
            var loadedType = CreateType(prop.TypeName);
            return IsDeferredType(loadedType);
        }

        public void LoadMember(string memberName)
        {
            // Member values live under the key "[member:" + memberName + "]", the same key
            // MemberExists checks.
            LoadMember(memberName, "[member:" + memberName + "]");
        }

        public void LoadMember(string memberName, string name)
        {
            var entry = objectStack.Peek();
            // The loaded value is written into entry.Object, so an object must already be set on
            // the current entry, normally by its serializer.
            if (entry.Object == null)
            {
                throw new SaveItInvalidOperationException("Unable to load members, you can only call this when deserializing an object.");
            }
            // Fields are tried before properties, over public, non-public, instance and static
            // members; a name matching neither throws.
            var field = entry.Object.GetType().GetField(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            if (field != null)
            {
                // Uses the callback form of Load, so a deferred value is assigned when its
                // instance is set, possibly after this method returns.
                Load(name, value => field.SetValue(entry.Object, value));
                return;
            }
            var property = entry.Object.GetType().GetProperty(memberName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.GetProperty | BindingFlags.SetProperty);
            if (property != null)
            {
                Load(name, value => property.SetValue(entry.Object, value, null));
                return;
            }
            throw new SaveItInvalidOperationException(memberName + " is not a serializable member");
        }

        public T LoadToInstance<T>(T instance)
        {
            // Without a name, the slot name comes from GetAndRaiseCurrentSlotString.
            return LoadToInstance(GetAndRaiseCurrentSlotString(), instance);
        }

        public T LoadToInstance<T>(string name, T instance)
        {
            return (T)LoadToInstance(name, (object)instance);
        }

        public object LoadToInstance(object instance)
        {
            return LoadToInstance(GetAndRaiseCurrentSlotString(), instance);
        }

        /// <summary>
        /// Fills a caller-supplied instance instead of letting the serializer create one: the
        /// stored id and the instance go to Load(int, object), which sets the instance as
        /// CurrentInstance of the pushed entry before the serializer runs.
        /// </summary>
        public object LoadToInstance(string name, object instance)
        {
            lastElementName = name;

            if (instance == null)
            {
                throw new ArgumentNullException("instance");
            }

            // Only types that need a table entry can be filled, because plain values are stored
            // inline with no entry to attach an instance to.
            if (!NeedsObjectTableEntry(instance.GetType()))
            {
                throw new SaveItInvalidOperationException(name + " must be a class or struct");
            }

            var table = objectStack.Count == 0 ? null : objectStack.Peek();
            var prop = table.SerializableObject.Properties
                .FirstOrDefault(property => property.Name == name);

            if (prop == null)
            {
                throw new SaveItInvalidOperationException("Property with name '" + name + "' was not found.");
            }

            // A null stored value returns null and leaves the passed instance untouched.
            if (prop.Value == null)
            {
                FireLoadCompleted(null);
                return null;
            }

            // If that entry was built earlier, its cached object is returned and the passed
            // instance is not filled.
            return Load((int)prop.Value, instance);
        }

        public void Load(Action<object> onLoaded)
        {
            Load(GetAndRaiseCurrentSlotString(), onLoaded);
        }

        // Non-blocking, uses deferred loading
        public void Load(string name, Action<object> onLoaded)
        {
            // Non-deferred values call back before this returns; deferred ones call back when
            // their entry's instance is set.
            if (IsDeferredValue(name))
            {
                WaitForLoad(name, onLoaded);
            }
            else
            {
                var result = Load(name);
                onLoaded(result);
            }
        }

        public void Load<T>(Action<T> onLoaded)
        {
            Load(GetAndRaiseCurrentSlotString(), onLoaded);
        }

        // Non-blocking, uses deferred loading
        public void Load<T>(string name, Action<T> onLoaded)
        {
            if (IsDeferredValue(name))
            {
                WaitForLoad(name, onLoaded);
            }
            else
            {
                var result = Load<T>(name);
                onLoaded(result);
            }
        }

        /// <summary>
        /// Returns the loaded object.
        /// If this method is used on an object that inherits DeferredLoad, the returned value will be null
        /// Instead you should use the Load(string name, Action<T> onLoad) method
        /// </summary>
        /// <returns></returns>
        public object Load()
        {
            return Load(GetAndRaiseCurrentSlotString());
        }

        /// <summary>
        /// Returns the loaded object.
        /// If this method is used on an object that inherits DeferredLoad, the returned value will be null
        /// Instead you should use the Load(string name, Action<T> onLoad) method
        /// </summary>
        /// <typeparam name="T">The expected return type</typeparam>
        /// <returns></returns>
        public T Load<T>()
        {
            return Load<T>(GetAndRaiseCurrentSlotString());
        }

        public object Load(string name)
        {
            // contextDepth counts nested calls, so only the outermost Load(string) logs an
            // exception, and every level rethrows it.
            contextDepth++;
            try
            {
                lastElementName = name;

                var table = objectStack.Count == 0 ? null : objectStack.Peek();
                var property = table.SerializableObject.Properties
                    .FirstOrDefault(prop => prop.Name == name);

                if (property == null)
                {
                    throw new SaveItInvalidOperationException("Property with name '" + name + "' was not found.");
                }

                if (property.Value == null)
                {
                    FireLoadCompleted(null);
                    return null;
                }

                // The stored type name picks the path: types that need a table entry store an id,
                // for example 3 for the entry whose Id is 3, while other types, such as an int 5,
                // store the value itself.
                var loadedType = CreateType(property.TypeName);
                if (NeedsObjectTableEntry(loadedType))
                {
                    return LoadReferencableObject(property);
                }

                return LoadValueObject(property);
            }
            catch (Exception exception)
            {
                if (contextDepth == 1)
                {
                    LogException(exception);
                }
                throw;
            }
            finally
            {
                contextDepth--;
            }
        }

        public T Load<T>(string name)
        {
            return (T)Load(name);
        }

        public void Load<T>(out T target)
        {
            target = Load<T>();
        }

        public void Load<T>(string name, out T target)
        {
            target = Load<T>(name);
        }

        public void WaitForLoad<T>(string name, Action<T> onLoaded)
        {
            // The cast to T happens only when the callback runs, so a type mismatch throws then,
            // not here.
            Action<object> onLoad =
                value =>
                    {
                        onLoaded((T)value);
                    };

            WaitForLoad(name, onLoad);
        }

        public void WaitForLoad(string name, Action<object> onLoaded)
        {
            lastElementName = name;

            var table = objectStack.Peek();
            var property = table.SerializableObject.Properties
                .FirstOrDefault(prop => prop.Name == name);

            if (property == null)
            {
                throw new SaveItInvalidOperationException("Property with name '" + name + "' was not found.");
            }

            // A null property calls back at once with null and does not wait.
            if (property.Value == null)
            {
                onLoaded(null);
                FireLoadCompleted(null);
                return;
            }

            // The property holds the id of the entry to wait for.
            int index = (int)property.Value;
            WaitForLoad(index, onLoaded);
        }

        public bool Exists(string name)
        {
            // Checks only the current top entry's properties; a property present with a null value
            // still counts as existing.
            var table = objectStack.Count == 0 ? null : objectStack.Peek();
            var prop = table.SerializableObject.Properties
                .FirstOrDefault(property => property.Name == name);

            if (prop == null)
            {
                return false;
            }
            return true;
        }

        private void FireLoadCompleted(object what)
        {
            // A count of 1 means only the root is on the stack, so loads nested inside an object
            // under construction do not raise the event.
            if (objectStack.Count == 1 && LoadCompleted != null)
            {
                LoadCompleted(what);
            }
        }

        public T LoadComponent<T>(string name, GameObject gameObject)
        {
            object result = LoadComponent(name, gameObject, typeof(T));
            return (T)result;
        }

        public T LoadComponent<T>(GameObject gameObject)
        {
            return LoadComponent<T>(null, gameObject);
        }

        public Component LoadComponent(GameObject gameObject, Type componentType)
        {
            return LoadComponent(null, gameObject, componentType);
        }

        /// <summary>
        /// Reuses an existing component of the requested type on the GameObject and adds one only
        /// if none exists, then fills it in place through LoadToInstance.
        /// </summary>
        public Component LoadComponent(string name, GameObject gameObject, Type componentType)
        {
            // A null name takes the next slot name, which is what the overloads without a name
            // rely on.
            if (name == null)
            {
                name = GetAndRaiseCurrentSlotString();
            }
            var result = gameObject.GetComponent(componentType);
            if (result == null)
            {
                result = gameObject.AddComponent(componentType);
            }

            LoadToInstance(name, result);
            return result;
        }

        private void WaitForLoad(int index, Action<object> onLoaded)
        {
            // First throws when no entry has this id.
            var target = objectTable.First(entry => entry.SerializableObject.Id == index);
            if (target.Object != null)
            {
                onLoaded(target.Object);
                FireLoadCompleted(target.Object);
            }
            else
            {
                // Handlers add up with +=, so several waiters on one entry all run when the
                // CurrentInstance setter assigns its object.
                target.OnLoaded += () =>
                    {
                        onLoaded(target.Object);
                        FireLoadCompleted(target.Object);
                    };
            }
        }

        /// <summary>
        /// Tries to load an object of the Property's value type.
        /// Could contain special loading conditions for special types
        /// Like Primitives or Arrays etc.
        /// </summary>
        /// <param name="property"></param>
        /// <returns></returns>
        private object LoadValueObject(Property property)
        {
            var typeName = property.TypeName;
            var propType = typeName == null ? null : CreateType(typeName);

            // Only arrays whose element type needs a table entry are converted, because they store
            // ids, with -1 for null; all other values, plain arrays included, are returned as
            // stored.
            if (propType != null && propType.IsArray)
            {
                var elementType = propType.GetElementType();
                if (NeedsObjectTableEntry(elementType))
                {
                    if (property.Value == null)
                    {
                        FireLoadCompleted(null);
                        return null;
                    }

                    Array sourceArray = (Array)property.Value;

                    List<int> dimensions = new List<int>();
                    for (int i = 0; i < sourceArray.Rank; i++)
                    {
                        dimensions.Add(sourceArray.GetLength(i));
                    }

                    // The new array keeps the stored rank and lengths; for example, a stored 2x3
                    // id array of type Foo[,] becomes a 2x3 Foo[,] of loaded objects.
                    Array destinationArray = Array.CreateInstance(elementType, dimensions.ToArray());

                    ConvertReferenceArray(sourceArray, destinationArray, 0, new List<int>());
                    return destinationArray;
                }
            }
            return property.Value;
        }

        /// <summary>
        /// Recurses one rank at a time, carrying the index path; at the last rank the full path,
        /// such as [1, 2] in a 2x3 array, addresses the same slot in source and destination.
        /// </summary>
        internal void ConvertReferenceArray(Array source, Array destination, int rank, List<int> indicies)
        {
            for (int i = 0; i < source.GetLength(rank); i++)
            {
                var newIndicies = new List<int>(indicies);
                newIndicies.Add(i);

                if (rank < source.Rank - 1)
                {
                    ConvertReferenceArray(source, destination, rank + 1, newIndicies);
                }
                else
                {
                    // Each element is an entry id; -1 stands for null.
                    var value = (int)source.GetValue(newIndicies.ToArray());

                    if (value != -1)
                    {
                        // Deferred element types are filled later through a callback; newIndicies is
                        // a fresh list for each element so each callback keeps its own index.
                        if (IsDeferredType(destination.GetType().GetElementType()))
                        {
                            WaitForLoad(value, loaded => destination.SetValue(loaded, newIndicies.ToArray()));
                        }
                        else
                        {
                            // Load(int) returns the cached object when that entry was built
                            // before, so repeated ids share one object.
                            var loaded = Load(value);
                            destination.SetValue(loaded, newIndicies.ToArray());
                        }
                    }
                    else
                    {
                        destination.SetValue(null, newIndicies.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Tries to load a Referencable Object (one that could be a parent of a loop).
        /// that's why (mainly) it needs to have a restriction.
        /// Loading this object lookup by id, and if it's already deserialized it uses the cache
        /// </summary>
        /// <param name="property"></param>
        /// <returns></returns>
        private object LoadReferencableObject(Property property)
        {
            // A null value yields null; otherwise the stored id goes through the cached lookup in
            // Load(int).
            if (property.Value == null)
            {
                FireLoadCompleted(null);
                return null;
            }
            return Load((int)property.Value);
        }

        /// <summary>
        /// Lookup an object by id in the table.
        /// If this object has already been deserialized, then the cache is used
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        private object Load(int index)
        {
            return this.Load(index, null);
        }

        /// <summary>
        /// Loads the table entry with the given id, optionally into an existing instance
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        protected virtual object Load(int index, object instance)
        {
            // A negative id yields null and fires LoadCompleted with null.
            if (index < 0)
            {
                FireLoadCompleted(null);
                return null;
            }
            var target = objectTable.First(entry => entry.SerializableObject.Id == index);
            return LoadTableEntry(target, instance);
        }

        private object LoadTableEntry(TableEntry target, object instance)
        {
            // A second reference to an entry whose Object is already set gets that same object
            // instead of a rebuilt one.
            if (target.Object != null)
            {
                FireLoadCompleted(target.Object);
                return target.Object;
            }

            var type = CreateType(target.SerializableObject.TypeName);
            // While pushed, this entry is the one that named Load calls search and that
            // CurrentInstance reads and sets.
            objectStack.Push(target);
            try
            {
                // Setting the supplied instance first makes the serializer fill it, and it also
                // runs any OnLoaded waiters for this entry.
                if (instance != null)
                {
                    CurrentInstance = instance;
                }

                // Deferred types cannot be created here; without a supplied instance they throw.
                if (CurrentInstance == null && IsDeferredType(type))
                {
                    throw new SaveItInvalidOperationException(type.FullName + " has been marked as deferred loading type, " +
                        "you need to create the instance manually and then use the Fill or WaitForLoad methods.");
                }

                // The first serializer whose IsUsable accepts the type wins; if none does, nothing
                // is built and the entry's Object is returned, which is null unless an instance
                // was supplied.
                var serializer = serializers.FirstOrDefault(ser => ser.IsUsable(type));
                if (serializer != null)
                {
                    serializer.Deserialize(type, this);
                }
            }
            finally
            {
                // The pop has to balance the push before the event check, since FireLoadCompleted
                // looks at the stack depth; it also runs when loading the entry throws.
                objectStack.Pop();
            }

            // Fired after the pop, so a top-level load sees only the root on the stack and raises
            // LoadCompleted.
            FireLoadCompleted(target.Object);
            return target.Object;
        }

        /// <summary>
        /// Returns the current object depending on the current depth
        /// </summary>
        public object CurrentInstance
        {
            get
            {
                // Null when the stack is empty or the top entry has not been given its object yet.
                var table = objectStack.Count == 0 ? null : objectStack.Peek();
                if (table == null)
                {
                    return null;
                }
                return table.Object;
            }
            set
            {
                // An entry can be given its object only once, and the root never; the assignment
                // then runs the entry's OnLoaded handlers, which is how WaitForLoad callers
                // receive the value.
                var table = objectStack.Count == 0 ? null : objectStack.Peek();
                if (table == null)
                {
                    throw new SaveItInvalidOperationException("Unable to set instance.");
                }

                if (table == objectTable.First())
                {
                    throw new SaveItInvalidOperationException("Unable to set instance.");
                }
                if (table.Object != null)
                {
                    throw new SaveItInvalidOperationException("Unable to set instance. Instance was already set.");
                }
                table.Object = value;
                if (table.OnLoaded != null)
                {
                    table.OnLoaded();
                }
            }
        }

        /// <summary>
        /// Returns true if the even could be fired, false otherwise
        /// </summary>
        /// <returns></returns>
        public bool RunObjectLoadMethod()
        {
            if (CurrentInstance == null)
            {
                return false;
            }

            // Looks for an instance method Load(LoadContext, ref bool); the bool comes back false
            // when the object has loaded itself.
            var method = CurrentInstance.GetType().GetMethod("Load",
                BindingFlags.InvokeMethod | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null, new Type[] { typeof(LoadContext), typeof(bool).MakeByRefType() }, null);

            if (method != null)
            {
                try
                {
                    // The flag starts true, and the result is true only when the method sets it to
                    // false.
                    bool allowDeserialization = true;
                    var arguments = new object[] { this, allowDeserialization };
                    method.Invoke(CurrentInstance, arguments);
                    // Reflection writes the ref argument's final value back into arguments[1], so
                    // it is read from there after the call.
                    allowDeserialization = (bool)arguments[1];
                    return !allowDeserialization;
                }
                catch (TargetInvocationException exception)
                {
                    // Rethrows the exception the Load method itself raised instead of the
                    // reflection wrapper.
                    throw exception.InnerException;
                }
            }

            return false;
        }

        public bool MemberExists(string memberName)
        {
            // Uses the same key format that LoadMember loads from.
            return Exists("[member:" + memberName + "]");
        }
    }
}
