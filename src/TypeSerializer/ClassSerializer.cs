/*
 * Reflection-based default serializer. Saving writes each qualifying field, then each property,
 * through SaveContext under "member:<name>". Loading creates the instance if needed and assigns
 * values in callbacks given to LoadContext.Load. If the object's own save or load method runs,
 * member handling is skipped. Subclasses add names to forbiddenAutoSerializeMemberNames and may
 * pass extra per-instance exclusions.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Reflection;

namespace SaveIt.TypeSerializer {
	public class ClassSerializer : ITypeSerializer {
		/// <summary>
		/// Names excluded for every instance this serializer handles. Subclass constructors extend
		/// it.
		/// </summary>
		protected List<string> forbiddenAutoSerializeMemberNames = new List<string>();

		/// <summary>
		/// Accepts any type, so it serves as the catch-all.
		/// </summary>
		public virtual bool IsUsable(Type type){
			return true;
		}

		public virtual void Serialize(object what, SaveContext context)
        {
			if (context.RunObjectSaveMethod())
				return;

            SerializeMembers(what, context, null);
        }

		/// <summary>
		/// A null forbiddenMemberNames excludes nothing beyond the fixed list. The "member:"
		/// element names must stay identical to those DeserializeMembers looks up.
		/// </summary>
		protected void SerializeMembers(object what, SaveContext context, IEnumerable<string> forbiddenMemberNames) {
			foreach (var field in this.GetFields(what.GetType())) {
				if (forbiddenMemberNames == null || !forbiddenMemberNames.Contains(field.Name)) {
					string element = "member:" + field.Name;

					object value = field.GetValue(what);
					context.Save(value, element);
				}
			}

			foreach (var property in this.GetProperties(what.GetType())) {
				if (forbiddenMemberNames == null || !forbiddenMemberNames.Contains(property.Name)) {
					string element = "member:" + property.Name;

					object value = property.GetValue(what, null);
					context.Save<object>(value, element);
				}
			}
		}

		public virtual void Deserialize(Type type, LoadContext context)
        {
			object what = context.CurrentInstance;
            
            // The new instance is stored on the context before RunObjectLoadMethod runs.
            // Activator.CreateInstance needs a parameterless constructor.
            if (context.CurrentInstance == null)
                what = context.CurrentInstance = Activator.CreateInstance(type);

			if (context.RunObjectLoadMethod())
				return;

			DeserializeMembers(what, context, null);
		}
		
		protected void DeserializeMembers(object instance, LoadContext context, IEnumerable<string> forbiddenMemberNames) {
			foreach (var field in GetFields(instance.GetType())) {
				if (forbiddenMemberNames == null || !forbiddenMemberNames.Contains(field.Name)) {
					var element = "member:" + field.Name;
					// Members absent from the saved data are skipped and keep their current
					// values.
					if (context.Exists(element)) {
						context.Load(element,
						             (object value) => {
							// A failed assignment is logged with type, element and instance, and
							// the remaining members still load.
							try {
								field.SetValue(instance, value);
							} catch {
								UnityEngine.Debug.LogError(instance.GetType().Name + ": " + element + " : " + instance);
							}
					});
					}
				}
			}
			
			foreach (var property in this.GetProperties(instance.GetType())) {
				if (forbiddenMemberNames == null || !forbiddenMemberNames.Contains(property.Name)) {
					var element = "member:" + property.Name;
					
					if (context.Exists(element)) {
						context.Load(element,
						             (object value) => {
							try {
								property.SetValue(instance, value, null);
							} catch {
								UnityEngine.Debug.LogError(instance.GetType().Name + ": " + element + " : " + instance);
							}
					});
					}
				}
			}
		}
		
		public virtual List<string> FindSerializableMemberNames(System.Type type)
        {
            var result = new List<string>();
            
            var properties = GetProperties(type);
            var fields = GetFields(type);
            
            // Union removes duplicates, so a property and a field with the same name appear once,
            // properties first.
            result = properties.Select(prop => prop.Name).Union(fields.Select(field => field.Name)).ToList();
            
            return result;
        }

        public IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            // Keeps public instance properties that can be read and written, are not indexers,
            // carry no NonSerialized or Obsolete attribute, and are not on the fixed exclusion
            // list.
            var result = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.GetProperty | BindingFlags.SetProperty)
                .Where(property =>
                     property.GetCustomAttributes(typeof(NonSerializedAttribute), true).Length == 0 &&
                     property.GetCustomAttributes(typeof(ObsoleteAttribute), true).Length == 0 &&
                !forbiddenAutoSerializeMemberNames.Contains(property.Name) &&
                property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0);

            return result;
        }

        public IEnumerable<FieldInfo> GetFields(Type type)
        {
            // Keeps instance fields that are public or marked SerializeField, are not
            // NonSerialized or Obsolete, and are not on the fixed exclusion list.
            var result = type.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic).Where(field =>
                !field.IsNotSerialized && field.GetCustomAttributes(typeof(ObsoleteAttribute), true).Length == 0 &&
                (field.IsPublic || field.GetCustomAttributes(typeof(UnityEngine.SerializeField), true).Length > 0) &&
                !forbiddenAutoSerializeMemberNames.Contains(field.Name));

            return result;
        }
    }
}
