/*
 * Builds a flat table of serializable objects from an object graph and hands it to a table
 * serializer when Flush is called. Each referencable object gets one TableEntry with a numeric Id.
 * A parent stores that Id as a property, and the child records the parent's Id in ReferencedBy, so
 * shared objects are written once and entries left unreferenced can be pruned. While a type
 * serializer runs, the entry being filled sits on the inherited objectStack, so nested Save calls
 * write into the innermost object. The constructor creates the root entry, whose Object is null,
 * and it receives top-level values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SaveIt
{
    /// <summary>
    /// Pairs a live object with the SerializableObject that records its saved properties; the root
    /// entry carries a null Object.
    /// </summary>
    class TableEntry
    {
        public System.Object Object;
        public SerializableObject SerializableObject;

        [NonSerialized]
        public Action OnLoaded;

        [NonSerialized]
        public int CurrentSlot;

        public TableEntry(object obj, SerializableObject ser)
        {
            Object = obj;
            SerializableObject = ser;
        }
    }

    public class SaveContext : ContextBase
    {
        /// <summary>
        /// Every entry written so far, with the root added first; a new entry's Id is the current
        /// maximum Id plus one.
        /// </summary>
        internal List<TableEntry> objectTable = new List<TableEntry>();
        /// <summary>
        /// When true, saving an already known object again re-serializes it into a fresh entry with
        /// the same Id instead of only reusing the reference; it starts false and nothing in this
        /// class sets it.
        /// </summary>
        protected bool allowReferenceOverwrite = false;

        public static SaveContext ToUnbufferedFile(string path)
        {
            throw new SaveItInvalidOperationException("Not supported in this version.");
        }
        public static SaveContext ToUnbufferedFile(string path, ResourceEntry[] resourceEntries)
        {
            throw new SaveItInvalidOperationException("Not supported in this version.");
        }

        /// <summary>
        /// Each factory overload picks a storage backend; the resourceEntries variants let matching
        /// Unity assets be saved by name instead of by content.
        /// </summary>
        public static SaveContext ToFile(string path)
        {
            return new SaveContext(new TableSerializer.File(path), null);
        }

        public static SaveContext ToFile(string path, ResourceEntry[] resourceEntries)
        {
            return new SaveContext(new TableSerializer.File(path), resourceEntries);
        }

        public static SaveContext ToPlayerPrefs(string name)
        {
            return new SaveContext(new TableSerializer.PlayerPrefs(name), null);
        }

        public static SaveContext ToPlayerPrefs(string name, ResourceEntry[] resourceEntries)
        {
            return new SaveContext(new TableSerializer.PlayerPrefs(name), resourceEntries);
        }

        public static SaveContext ToWeb(string url)
        {
            return new SaveContext(new TableSerializer.Web(url), null);
        }

        public static SaveContext ToWeb(string url, ResourceEntry[] resourceEntries)
        {
            return new SaveContext(new TableSerializer.Web(url), resourceEntries);
        }

        public static SaveContext ToWeb(UnityEngine.WWW www)
        {
            return new SaveContext(new TableSerializer.Web(www), null);
        }

        public static SaveContext ToWeb(UnityEngine.WWW www, ResourceEntry[] resourceEntries)
        {
            return new SaveContext(new TableSerializer.Web(www), resourceEntries);
        }

        public static SaveContext ToStream(System.IO.MemoryStream stream)
        {
            return new SaveContext(new TableSerializer.Memory(stream), null);
        }

        public static SaveContext ToStream(System.IO.MemoryStream stream, ResourceEntry[] resourceEntries)
        {
            return new SaveContext(new TableSerializer.Memory(stream), resourceEntries);
        }

        public SaveContext(ITableSerializer tableSerializer)
            : this(tableSerializer, null)
        {
        }

        public SaveContext()
            : this((ITableSerializer)null, null)
        {
        }

        /// <summary>
        /// Seeds the table with the root entry and pushes it, so top-level Save calls write into
        /// the root; SaveMember and RunObjectSaveMethod use its null Object to detect the top
        /// level.
        /// </summary>
        public SaveContext(ITableSerializer tableSerializer, ResourceEntry[] resourceEntries)
            : base(tableSerializer, resourceEntries)
        {
            TableEntry root = new TableEntry(null, new SerializableObject());
            objectTable.Add(root);
            objectStack.Push(root);
        }

        public SaveContext(string dataPath, ResourceEntry[] resourceEntries)
            : this(new TableSerializer.Smart(dataPath), resourceEntries)
        {

        }

        public SaveContext(string dataPath)
            : this(dataPath, null)
        {

        }


        /// <summary>
        /// Builds a fresh snapshot in objectTable order on every read, taking only each entry's
        /// SerializableObject.
        /// </summary>
        SerializableTable SerializableTable
        {
            get
            {
                return new SerializableTable()
                {
                    Content = objectTable.Select((entry) => entry.SerializableObject).ToArray()
                };
            }
        }

        public void SaveMember(string memberName)
        {
            SaveMember(memberName, null);
        }

        /// <summary>
        /// Looks up a field first and then a property of the object currently being serialized,
        /// across public, non-public, instance and static members, and saves its value; the name
        /// defaults to "[member:" plus memberName plus "]".
        /// </summary>
        public void SaveMember(string memberName, string name)
        {
            if (name == null)
            {
                name = "[member:" + memberName + "]";
            }

            TableEntry tableEntry = objectStack.Peek();

            // The root has no Object, so this only works inside a type serializer's Serialize
            // call.
            if (tableEntry.Object == null)
            {
                throw new SaveItInvalidOperationException("Unable to save members, you can only call this when serializing an object.");
            }

            var fieldInfo = tableEntry.Object.GetType().GetField(memberName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            if (fieldInfo != null)
            {
                Save(fieldInfo.GetValue(tableEntry.Object), name);
                return;
            }

            var propertyInfo = tableEntry.Object.GetType().GetProperty(memberName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.SetProperty);

            if (propertyInfo != null)
            {
                Save(propertyInfo.GetValue(tableEntry.Object, null), name);
                return;
            }

            throw new SaveItInvalidOperationException(memberName + " is not a serializable member");
        }

        public void Save<T>(T what)
        {
            Save(what, null);
        }

        /// <summary>
        /// Dispatches on the runtime type: types accepted by NeedsObjectTableEntry get their own
        /// entry and are referenced by Id, while everything else, including null, is stored inline
        /// as a property of the current entry.
        /// </summary>
        public virtual void Save<T>(T what, string name)
        {
            // contextDepth counts nested Save calls, so an exception is logged only once, at the
            // outermost call, and then rethrown through every level.
            contextDepth++;

            try
            {
                if (name == null)
                {
                    // Unnamed values take the current slot name and advance the slot, so unnamed
                    // saves and loads must happen in matching order.
                    name = GetAndRaiseCurrentSlotString();
                }

                TableEntry tableEntry = objectStack.Count == 0 ? null : objectStack.Peek();

                if (!IsNull(what) && NeedsObjectTableEntry(what.GetType())) //Referencable object
                {
                    int reference = SaveReferencableObject(what, name, tableEntry);
     
                    var referencedEntry = objectTable.First((entry) => entry.SerializableObject.Id == reference);
                    // Records the back-link from the child to the current entry; RemoveProperty
                    // later uses these links to decide whether the child is still referenced.
                    referencedEntry.SerializableObject.ReferencedBy.Add(tableEntry.SerializableObject.Id);
                }
                else // Value object
                {
                    SaveValueObject(what, name, tableEntry);
                }
            }
            catch (Exception e)
            {
                if(contextDepth == 1)
                    LogException(e);
                throw;
            }
            finally
            {
                contextDepth--;
            }
        }

        /// <summary>
        /// Also treats destroyed Unity objects as null, because UnityEngine.Object overloads == so
        /// that a destroyed object compares equal to null while its reference is not null.
        /// </summary>
        protected static bool IsNull<T>(T what)
        {
            if ((object)what == null)
            {
                return true;
            }

            if ((object)what is UnityEngine.Object && ((UnityEngine.Object)(object)what) == null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes what directly as a property of tableEntry; arrays go through SaveArray, and null
        /// is stored with neither a value nor a type name.
        /// </summary>
        internal virtual void SaveValueObject<T>(T what, string name, TableEntry tableEntry)
        {
            lastElementName = name;

            string typeName = CreateTypeName(what);
            if (!IsNull(what))
            {
                if ((object)what is Array)
                {
                    Array array = (object)what as Array;
                    Type elementType = what.GetType().GetElementType();
                    SaveArray(what, name, tableEntry, typeName, array, elementType);
                }
                else
                {
                    UpdateTableEntry(tableEntry, new Property(name, what, typeName));
                }
            }
            else
            {
                UpdateTableEntry(tableEntry, new Property(name, null, null));
            }
        }

        private void SaveArray<T>(T what, string name, TableEntry tableEntry, string typeName, Array array, Type elementType)
        {
            lastElementName = name;

            // Arrays of referencable elements become an int array of the same shape holding entry
            // Ids, with -1 for null elements; for example, a 2x3 array of such objects becomes a
            // 2x3 array of Ids.
            if (NeedsObjectTableEntry(elementType))
            {
                List<int> dimSizes = new List<int>();
                for (int i = 0; i < array.Rank; ++i)
                {
                    dimSizes.Add(array.GetLength(i));
                }

                Array referencedArray = Array.CreateInstance(typeof(int), dimSizes.ToArray());

                ConvertReferenceArray(array, referencedArray, 0, new List<int>(), tableEntry);

                UpdateTableEntry(tableEntry, new Property(name, referencedArray, typeName));
                return;
            }
            else
            {
                UpdateTableEntry(tableEntry, new Property(name, what, typeName));
            }
        }

        /// <summary>
        /// Walks every index tuple recursively, one rank per call level, and copies the index path
        /// so sibling calls don't share it; a 2x2 source visits [0,0], [0,1], [1,0] and [1,1].
        /// </summary>
        internal void ConvertReferenceArray(Array source, Array destination, int rank, List<int> indicies, TableEntry tableEntry)
        {
            for (int i = 0; i < source.GetLength(rank); ++i)
            {
                var newIndicies = new List<int>(indicies);
                newIndicies.Add(i);

                if (rank < source.Rank - 1)
                {
                    ConvertReferenceArray(source, destination, rank + 1, newIndicies, tableEntry);
                }
                else
                {
                    var element = source.GetValue(newIndicies.ToArray());
                    int referenceId = -1;
                    if (!IsNull(element))
                    {
                        // Each element is saved as its own entry without a name and without being
                        // attached as a property; only its Id lands in destination.
                        referenceId = SaveReferencableObject(element, null, null);
                        // The back-link goes to the entry that owns the array, since the
                        // individual elements have no property of their own.
                        objectTable.First((entry) => entry.SerializableObject.Id == referenceId).SerializableObject.ReferencedBy.Add(tableEntry.SerializableObject.Id);
                    }

                    destination.SetValue(referenceId, newIndicies.ToArray());
                }

            }
        }

        /// <summary>
        /// Returns the entry Id for what, creating and filling a new entry if the object is unseen;
        /// when tableEntry is given, the Id is also stored on it as a property under name.
        /// </summary>
        internal virtual int SaveReferencableObject<T>(T what, string name, TableEntry tableEntry)
        {
            lastElementName = name;

            string typeName = CreateTypeName(what.GetType());
     

            TableEntry previousState = null;
            TableEntry currEntry = null;

            // Uses reference equality, because both sides are typed as object, so two equal but
            // distinct objects get separate entries.
            for (int j = 0; j < objectTable.Count; j++)
            {
                if (objectTable[j].Object == (object)what)
                {
                    previousState = objectTable[j];
                    break;
                }
            }

            if (previousState == null)
            {
                // For example, with Ids 0, 1 and 4 in the table, the new entry gets 5; a removed
                // Id comes back only if it was the maximum.
                currEntry = new TableEntry(what, new SerializableObject(CreateTypeName(what), objectTable.Max((entry) => entry.SerializableObject.Id) + 1));

                objectTable.Add(currEntry);
                // The first serializer that accepts the type wins, so the order of serializers
                // decides which one handles a type; First throws if none accepts it.
                var firstSerializer = serializers.First(serializer => serializer.IsUsable(what.GetType()));
                // The entry is already in objectTable before Serialize runs, so a cycle back to
                // this object finds it and stores only its Id.
                objectStack.Push(currEntry);

                firstSerializer.Serialize(what, this);

                objectStack.Pop();
            }
            else if (allowReferenceOverwrite)
            {
                // Skipped while the object is still being serialized further up the stack, so a
                // cycle can't restart its serialization.
                if (!objectStack.Contains(previousState))
                {
                    var newEntry = new SerializableObject(CreateTypeName(what), previousState.SerializableObject.Id);
                    // Keeps the existing back-links, because the parents still point at the same
                    // Id.
                    newEntry.ReferencedBy = previousState.SerializableObject.ReferencedBy;
                    currEntry = new TableEntry(what, newEntry);

                    objectTable.Remove(previousState);
                    objectTable.Add(currEntry);
                    var firstSerializer = serializers.First(serializer => serializer.IsUsable(what.GetType()));
                    objectStack.Push(currEntry);
                    firstSerializer.Serialize(what, this);

                    objectStack.Pop();
                }
            }

            // An object that already had an entry keeps its original Id, even when it was
            // re-serialized.
            int value = previousState == null ? currEntry.SerializableObject.Id : previousState.SerializableObject.Id;
            if (tableEntry != null)
            {
                UpdateTableEntry(tableEntry, new Property(name, value, typeName));
            }
            return value;
        }

        /// <summary>
        /// Property names are unique within an entry: saving the same name again first removes the
        /// old property and releases any reference it held, then appends the new one.
        /// </summary>
        private void UpdateTableEntry(TableEntry tableEntry, Property newProperty)
        {
            var currentProperty = tableEntry.SerializableObject.Properties.FirstOrDefault((prop) => prop.Name == newProperty.Name);
            if (currentProperty != null)
            {
                RemoveProperty(tableEntry, currentProperty, newProperty);
            }

            tableEntry.SerializableObject.Properties.Add(newProperty);
            OnUpdateOrCreateTableEntry(tableEntry);
        }

        /// <summary>
        /// If the old property was a reference, drops this entry from the target's back-links; when
        /// no links remain and the new property doesn't point at the same Id, the target is
        /// deleted, which cascades.
        /// </summary>
        internal void RemoveProperty(TableEntry tableEntry, Property oldProperty, Property newProperty)
        {
            tableEntry.SerializableObject.Properties.Remove(oldProperty);

            if (!String.IsNullOrEmpty(oldProperty.TypeName))
            {
                Type oldPropertyType = CreateType(oldProperty.TypeName);
                if (NeedsObjectTableEntry(oldPropertyType))
                {
                    var referencedEntry = objectTable.First((entry) => entry.SerializableObject.Id == (int)oldProperty.Value);
                    referencedEntry.SerializableObject.ReferencedBy.Remove(tableEntry.SerializableObject.Id);
                    if (referencedEntry.SerializableObject.ReferencedBy.Count == 0)
                    {
                        // For example, re-saving a property with the same object's Id 3 keeps
                        // entry 3 even though its last back-link was just removed, because Save
                        // adds the link again right afterwards.
                        if (newProperty == null || newProperty.TypeName != oldProperty.TypeName || (int)oldProperty.Value != (int)newProperty.Value)
                        {
                            OnDeleteTableEntry(referencedEntry);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the entry, then releases each of its properties with no replacement, so entries
        /// reachable only through it are deleted recursively; ToList copies the list because
        /// RemoveProperty edits it.
        /// </summary>
        internal virtual void OnDeleteTableEntry(TableEntry tableEntry)
        {
            objectTable.Remove(tableEntry);

            foreach (Property property in tableEntry.SerializableObject.Properties.ToList())
            {
                RemoveProperty(tableEntry, property, null);
            }
        }

        /// <summary>
        /// Hook for subclasses, called after every property write; it does nothing here.
        /// </summary>
        internal virtual void OnUpdateOrCreateTableEntry(TableEntry tableEntry)
        {
        }

        /// <summary>
        /// Writes the whole table in one call; nothing is passed to the table serializer before
        /// this.
        /// </summary>
        public virtual void Flush()
        {
            tableSerializer.Serialize(SerializableTable);
        }

        /// <summary>
        /// Calls a method named Save taking a SaveContext and a by-reference bool on the object
        /// being serialized; returns true when that method cleared the flag, telling the caller to
        /// skip default member serialization, and false at the root or when no such method exists.
        /// </summary>
        public bool RunObjectSaveMethod()
        {
            TableEntry tableEntry = objectStack.Peek();
            if (tableEntry == null || tableEntry.Object == null)
            {
                return false;
            }
            else
            {
                MethodInfo methodInfo = tableEntry.Object.GetType().GetMethod("Save", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, new Type[] { typeof(SaveContext), typeof(bool).MakeByRefType() }, null);

                if (methodInfo != null)
                {
                    try
                    {
                        bool allowSerialization = true;
                        object[] parameters = new object[] { this, allowSerialization };
                        methodInfo.Invoke(tableEntry.Object, parameters);
                        // Invoke writes the by-reference argument back into the parameters array,
                        // so the flag is read from there.
                        allowSerialization = (bool)parameters[1];
                        return !allowSerialization;
                    }
                    catch (System.Reflection.TargetInvocationException e)
                    {
                        // Unwraps the reflection wrapper so callers see the exception the Save
                        // method itself threw.
                        throw e.InnerException;
                    }
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
