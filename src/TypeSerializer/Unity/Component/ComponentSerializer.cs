/*
 * Serializes Unity components by their reflected members. It skips the object save and load hooks
 * the base class runs, and it creates no instance: Deserialize uses context.CurrentInstance as
 * given. On top of the fixed exclusions, it ignores the members a Saveable on the same GameObject
 * lists for the component's exact runtime type.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.Component {
	public class ComponentSerializer : ClassSerializer {

		/// <summary>
		/// A null list allows every member.
		/// </summary>
		public bool CanSerializeMember(string memberName, IEnumerable<string> forbiddenMembers) {
			if (forbiddenMembers == null) return true;
			return !forbiddenMembers.Contains(memberName);
		}

		public ComponentSerializer() {
			forbiddenAutoSerializeMemberNames.AddRange(new[] {"active", "tag", "name", "hideFlags"});
		}
		public override bool IsUsable(Type type) {
			// Matches Component itself and any subclass.
			return typeof(UnityEngine.Component) == type || type.IsSubclassOf(typeof(UnityEngine.Component));
		}

		public override void Serialize(object what, SaveContext context) {
			var instance = (UnityEngine.Component) what;

			SerializeMembers(instance, context);

		}

		public override void Deserialize(Type type, LoadContext context) {
			var instance = context.CurrentInstance as UnityEngine.Component;

			DeserializeMembers(instance, context);
		}

		protected IEnumerable<string> FindForbiddenMembers(UnityEngine.Component instance) {
			var saveable = instance.GetComponent<Saveable>();
			if (saveable == null) return null;
			// The match uses the exact runtime type, so an entry for a base component type does
			// not apply to subclasses.
			var pair = saveable.MembersToIgnore.FirstOrDefault(entry => entry.Key == instance.GetType());
			return pair.Value;
		}

		protected void SerializeMembers(UnityEngine.Component instance, SaveContext context) {
			this.SerializeMembers(instance, context, FindForbiddenMembers(instance));
		}
		
		protected void DeserializeMembers(UnityEngine.Component instance, LoadContext context) {
			this.DeserializeMembers(instance, context, FindForbiddenMembers(instance));
		}
	}
}
