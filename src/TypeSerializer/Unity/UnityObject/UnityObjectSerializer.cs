/*
 * Serializes UnityEngine.Object instances in the first way that applies: by name, when the object
 * matches a resource entry or one of Unity's built-in primitive meshes; by the object's own Save
 * method, when it has one and asks to skip default handling; otherwise by the ClassSerializer
 * member pass. Loading mirrors this: a saved "[SaveItName]" is looked up in the context's resource
 * entries, and otherwise a new instance is created and filled by its Load method or the member
 * pass. Primitive meshes are collected once into a static array shared by every instance.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SaveIt.TypeSerializer.Unity.UnityObject
{
    public class UnityObjectSerializer : ClassSerializer
    {
        public override bool IsUsable(Type type)
        {
            return type == typeof(UnityEngine.Object) || type.IsSubclassOf(typeof(UnityEngine.Object));
        }

        /// <summary>
        /// Built-in primitive meshes, filled on the first lookup and reused by every later one.
        /// </summary>
        static UnityEngine.Object[] primitives;


        public override void Serialize(object what, SaveIt.SaveContext context)
        {
            if (TrySaveIdentifierFromSaveItComponent(what, context))
            {
                return;
            }
            
            //Maybe Script has a own Save implementation
            if (context.RunObjectSaveMethod())
            {
                //Do not run default Serializaion
                return;
            }
            
            //Run default Serialization
            base.SerializeMembers(what, context, null);
        }

        public override void Deserialize(Type type, LoadContext context)
        {
            // A new instance is built only when none was provided; a resource match sets
            // CurrentInstance itself and skips member loading.
            object obj = context.CurrentInstance;
            if (context.CurrentInstance == null)
            {
                if (TryLoadInstanceFromSaveItComponent(context, type))
                {
                    return;
                }
                obj = CreateInstance(context, type);
                context.CurrentInstance = obj;
            }

            if (context.RunObjectLoadMethod())
            {
                //Do NOT deserialize
                return;
            }

            base.DeserializeMembers(obj, context, null);
        }

        protected virtual object CreateInstance(LoadContext context, Type type)
        {
            // ScriptableObjects must be created through ScriptableObject.CreateInstance; other
            // types go through their public parameterless constructor.
            if (type.IsSubclassOf(typeof(ScriptableObject)))
            {
                //Regular ScriptableObject
                return ScriptableObject.CreateInstance(type);
            }
            else
            {
                return Activator.CreateInstance(type);
            }
        }

        /// <summary>
        /// Strips the suffixes added to copied objects, so "Cube Instance" becomes "Cube" and "Wood
        /// (Instance)" becomes "Wood".
        /// </summary>
        protected string GetResourceName(UnityEngine.Object what)
        {
            return what.name.Replace(" (Instance)", String.Empty).Replace(" Instance", String.Empty);
        }

        /// <summary>
        /// Matches a resource entry either by reference or by cleaned name plus full type name; on
        /// a match only the entry's name is saved under "[SaveItName]", so loading needs the same
        /// resource entries.
        /// </summary>
        public virtual bool TrySaveIdentifierFromSaveItComponent(object what, SaveContext context)
        {
            string resourceName = GetResourceName((UnityEngine.Object)what);
            
            ResourceEntry entry = context.ResourceEntries.FirstOrDefault((candidate)=> 
                candidate.Resource == (UnityEngine.Object)what || 
                (resourceName == candidate.Name && what.GetType().FullName == candidate.TypeName));

            if (entry == null)
            {
                string name = null;
                // Falls back to the built-in primitive meshes, whose names are saved with a
                // leading "$".
                if(!SearchUnityInternalName(context, what as UnityEngine.Object, out name))
                {
                    if (what is Mesh)
                    {
                        Debug.LogError(what.ToString() + " has nothing found.");
                    }
                    return false;
                }

                context.Save<string>(name, "[SaveItName]");
                return true;
            }

            context.Save<string>(entry.Name, "[SaveItName]");
            return true;
        }

        /// <summary>
        /// On first use, creates the five primitive GameObjects, keeps their shared meshes and
        /// destroys the objects at once; a mesh named "Cube Instance" then yields "$Cube", which is
        /// accepted only if a resource entry with that name and type exists.
        /// </summary>
        private bool SearchUnityInternalName(ContextBase context, UnityEngine.Object what, out string name)
        {
            string resourceName = GetResourceName(what);
            name = null;

            if (primitives == null)
            {
                List<UnityEngine.Object> list = new List<UnityEngine.Object>();
                var gameObjects = (new GameObject[]{ 
                        GameObject.CreatePrimitive(PrimitiveType.Capsule),
                        GameObject.CreatePrimitive(PrimitiveType.Cube),
                        GameObject.CreatePrimitive(PrimitiveType.Cylinder),
                        GameObject.CreatePrimitive(PrimitiveType.Plane),
                        GameObject.CreatePrimitive(PrimitiveType.Sphere)});
                foreach (GameObject go in gameObjects)
                {
                    list.Add(go.GetComponent<MeshFilter>().sharedMesh);
                    UnityEngine.Object.DestroyImmediate(go);
                }

                foreach (UnityEngine.Object obj in list)
                {
                    name = obj.name.Replace(" (Instance)", String.Empty).Replace(" Instance", String.Empty);
                }

                primitives = list.ToArray();
            }

            var primitive = primitives.FirstOrDefault((candidate) =>
                GetResourceName(candidate) == resourceName
                );

            if(primitive == null)
            {
                return false;
            }

            name = "$" + GetResourceName(primitive);

            if (!CanGetInstanceFromSaveItComponent(context, what.GetType(), name))
            {
                Debug.Log(name + ": " + what.GetType().FullName);
                return false; 
            }
            return true;
            
        }

        /// <summary>
        /// Requires both the name and the full type name to match, just as the load side does.
        /// </summary>
        public bool CanGetInstanceFromSaveItComponent(ContextBase context, Type type, string name)
        {
            ResourceEntry entry = context.ResourceEntries.FirstOrDefault((candidate) =>
                (candidate.Name == name) &&
                (candidate.TypeName == type.FullName));

            return entry != null;
        }

        /// <summary>
        /// Returns false when no name was saved, so the caller creates a new instance; a saved name
        /// without a matching entry is logged and also returns false.
        /// </summary>
        public bool TryLoadInstanceFromSaveItComponent(LoadContext context, Type type)
        {            
            const string SaveItNameString = "[SaveItName]";

            if (!context.Exists(SaveItNameString))
            {
                return false;
            }
            string name = context.Load<string>(SaveItNameString);



            ResourceEntry entry = context.ResourceEntries.FirstOrDefault((candidate) => 
                (candidate.Name == name) &&
                (candidate.TypeName == type.FullName));

            if (entry != null)
            {
                context.CurrentInstance = entry.Resource;
                return true;
            }
            
            Debug.LogError("Unable to find ObjectEntry with Name: "+name + " (" + type + ")");
            return false;
        }
    }
}
