/*
 * Base for save and load contexts. It holds the per-context state shared by the type serializers:
 * a reversed copy of the global serializer registry, the chosen table serializer, the resource
 * entries, and a stack of table entries. The top of that stack is the object currently being
 * handled; it supplies slot names and the path printed when an error is logged.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using SaveIt.TypeSerializer;
using SaveIt.TypeSerializer.Unity;
using SaveIt.TypeSerializer.Unity.Component;
using SaveIt.TypeSerializer.Unity.UnityObject;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SaveIt {
	public abstract class ContextBase {
		public static List<Type> DeferredLoadingTypes = new List<Type> {typeof(UnityEngine.Component), typeof(AnimationState)};
		public static List<ITypeSerializer> TypeSerializers = new List<ITypeSerializer> {
			new ClassSerializer(),
			new MonoTypeSerializer(),
			new PrimitiveSerializer(),
			new EnumerableSerializer(),
			new ArraySerializer(),
			new KeyValuePairSerializer(),
			new UnityObjectSerializer(),
			new GameObjectSerializer(),
			new ComponentSerializer(),
			new MeshFilterSerializer(),
			new TransformSerializer(),
			new MaterialSerializer(),
			new ShaderSerializer(),
			new ParticleSystemSerializer(),
			new AudioSourceSerializer(),
			new AnimationSerializer(),
			new CameraSerializer(),
			new SkinnedMeshRendererSerializer(),
			new MeshSerializer(),
			new Texture2DSerializer()
		};
		/// <summary>
		/// Copy of TypeSerializers in reverse order, so entries registered later come first here.
		/// </summary>
		protected List<ITypeSerializer> serializers;
		/// <summary>
		/// The top entry is the object being handled now. Peek requires at least one entry.
		/// </summary>
		internal Stack<TableEntry> objectStack = new Stack<TableEntry>();
		protected string lastElementName;
		protected int contextDepth = 0;
        public ResourceEntry[] ResourceEntries = new ResourceEntry[0];
		protected internal ITableSerializer tableSerializer;

        private static bool displayedSaveItMessage = false;

		public ITableSerializer TableSerializer {
			get {
				return tableSerializer;
			}
		}
		
		/// <summary>
		/// Searches the registry from the end for a ClassSerializer that accepts the type. This
		/// puts TransformSerializer ahead of ComponentSerializer. Because the base ClassSerializer
		/// accepts every type, it is the last candidate reached.
		/// </summary>
		public static IEnumerable<string> FindSerializableMemberNames(Type type)
        {
            var reversedSerializers = new List<ITypeSerializer>(TypeSerializers);
			reversedSerializers.Reverse();
			
			var classSerializer = reversedSerializers.FirstOrDefault(
				(serializer) => serializer is ClassSerializer && serializer.IsUsable(type)) as ClassSerializer;
            if (classSerializer == null) return new string[] { };
            var result = classSerializer.FindSerializableMemberNames(type);
            return result;
        }

	    public ContextBase(ITableSerializer tableSerializer, ResourceEntry[] resourceEntries) {
	    	if (!displayedSaveItMessage) {
                Debug.Log("Using SaveIt Basic version.");
                displayedSaveItMessage = true;
            }
			// With no table serializer given, Smart decides the storage from the name "default".
			if (tableSerializer == null) tableSerializer = new SaveIt.TableSerializer.Smart("default");
			this.tableSerializer = tableSerializer;
			this.ResourceEntries = resourceEntries ?? new ResourceEntry[0];
			
			var reversedSerializers = new List<ITypeSerializer>(TypeSerializers);
			reversedSerializers.Reverse();
			this.serializers = new List<ITypeSerializer>(reversedSerializers);
		}

	    /// <summary>
	    /// Returns the current slot label and then advances the counter. For example, a CurrentSlot
	    /// of 3 yields "[Slot.3]" and leaves the entry at 4.
	    /// </summary>
	    protected string GetAndRaiseCurrentSlotString() {
	    	var currentEntry = this.objectStack.Peek();
			var currentSlot = currentEntry.CurrentSlot;
			currentEntry.CurrentSlot++;
			return string.Format("[Slot.{0}]", currentSlot);
		}

	    /// <summary>
	    /// Uses the runtime type of the value, not T, and gives null for a null value.
	    /// </summary>
	    protected string CreateTypeName<T>(T what) {
            if (what != null) return this.CreateTypeName(what.GetType());
            return null;
		}

		protected string CreateTypeName(Type what)
        {
            // The assembly-qualified name is what CreateType hands to Type.GetType when loading.
            return what.AssemblyQualifiedName;
        }

        protected Type CreateType(string typeName)
        {
            return Type.GetType(typeName);
        }
		
		/// <summary>
		/// Cases traced: an array of non-array elements gives false, and a listed struct gives
		/// false. A non-nested reference type, enum or primitive is true only if it is a class
		/// other than string, so int, enums, string and interfaces give false. Other structs and
		/// nested types give true.
		/// </summary>
		protected bool NeedsObjectTableEntry(Type type) {
			if (type.IsArray && !type.GetElementType().IsArray) return false;
			if (SaveIt.TableSerializer.BinaryTableSerializerVersions.Helper.AllowedStructs.Contains(type)) return false;
			if ((!type.IsValueType || type.IsEnum || type.IsPrimitive) && type.MemberType != MemberTypes.NestedType)
				return type.IsClass && type != typeof(string);
			return true;
		}

		internal void LogException(Exception ex)
	    {
	        // Reverse lists the stack from the bottom, and Skip(1) drops the first-pushed entry.
	        // What remains is printed outward-in, each object with its type name.
	        var message = String.Concat(
	            "Error while handling element '" + lastElementName + "':\n",
            String.Join("\n", objectStack.Reverse().Skip(1).Select(obj => 
            		string.Format("{0} ({1})", obj.Object, obj.Object == null ? string.Empty : obj.Object.GetType().FullName)).ToArray()),
	            "\n\n"
	        );

	        Debug.LogError(message + ex);
	    }
	}
}
