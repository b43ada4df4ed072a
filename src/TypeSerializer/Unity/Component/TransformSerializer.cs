/*
 * Saves a Transform's parent, as the parent GameObject's unique id, along with its local position,
 * rotation and scale, under bracketed element names. The automatic properties for these are
 * excluded so they are not written twice. Each of the four can be turned off per instance through
 * Saveable. When loading, the local values are read first and then applied after reparenting. If
 * the parent GameObject does not exist yet, a handler on GameObjectSerializer.Created waits for
 * it.
 */
using System.Linq;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.Component {
	public class TransformSerializer : ComponentSerializer {
		public TransformSerializer() {
			forbiddenAutoSerializeMemberNames.AddRange(new[] {
				"eulerAngles", "forward", "localEulerAngles", "localPosition",
				"localRotation", "localScale", "parent",
				"position", "right", "rotation", "up"
			});
		}

		public override bool IsUsable(Type type) {
			return typeof(Transform) == type;
		}

        public override List<string> FindSerializableMemberNames(System.Type type)
        {
            // Lists the four explicitly saved names plus the reflected ones, without duplicates.
            var result = new[] { "parent", "localPosition", "localRotation", "localScale"}.Union(base.FindSerializableMemberNames(type)).ToList();
            return result;
        }

		public override void Serialize(object what, SaveContext context) {
			var instance = (Transform) what;
			this.SerializeMembers(instance, context);
			var forbiddenMembers = FindForbiddenMembers(instance);
			bool canSerializeParent = CanSerializeMember("parent", forbiddenMembers);
			bool canSerializeLocalPosition = CanSerializeMember("localPosition", forbiddenMembers);
			bool canSerializeLocalRotation = CanSerializeMember("localRotation", forbiddenMembers);
			bool canSerializeLocalScale = CanSerializeMember("localScale", forbiddenMembers);
			// A root transform saves a null id.
			if (canSerializeParent) context.Save(instance.parent == null ? null : UniqueIdentifier.GetUniqueId(instance.parent.gameObject), "[parent]");
			if (canSerializeLocalPosition) context.Save(instance.localPosition, "[localPosition]");
			if (canSerializeLocalRotation) context.Save(instance.localRotation, "[localRotation]");
			if (canSerializeLocalScale) context.Save(instance.localScale, "[localScale]");
		}

		public override void Deserialize(Type type, LoadContext context) {
			var instance = context.CurrentInstance as Transform;
			var forbiddenMembers = FindForbiddenMembers(instance);
			bool canSerializeParent = CanSerializeMember("parent", forbiddenMembers);
			bool canSerializeLocalPosition = CanSerializeMember("localPosition", forbiddenMembers);
			bool canSerializeLocalRotation = CanSerializeMember("localRotation", forbiddenMembers);
			bool canSerializeLocalScale = CanSerializeMember("localScale", forbiddenMembers);
			
			
			
			// Excluded values default to the current ones, so reapplying them changes nothing.
			var localPosition = instance.localPosition;
			if (canSerializeLocalPosition) localPosition = context.Load<Vector3>("[localPosition]");
			
			var localRotation = instance.localRotation;
			if (canSerializeLocalRotation) localRotation = context.Load<Quaternion>("[localRotation]");
			
			var localScale = instance.localScale;
			if (canSerializeLocalScale) localScale = context.Load<Vector3>("[localScale]");
			
			GameObject parent = null;
			String parentId = null;
			// When parent is excluded, parentId stays null and the else branch applies only the
			// local values.
			if (canSerializeParent) parentId = context.Load<string>("[parent]");
			if (parentId != null) {
				parent = UniqueIdentifier.FindGameObjectWithUniqueId(parentId);
				if (parent == null) {
					// Declared before assignment so the handler can remove itself.
					System.Action<GameObject, string> created = null;
					created = delegate (GameObject newGo, string newGosId) {
						// Ignores other ids while the transform is alive. Once the transform is
						// destroyed, the handler unsubscribes and does nothing more.
						if (newGosId != parentId && instance) {
							return;
						}
						GameObjectSerializer.Created -= created;
						if (!instance || !newGo) {
							return;
						}
						Debug.Log(instance.gameObject.name + " found deferred parent: " + newGo.name);

						// The local values are set after parenting because Unity's parent setter
						// keeps the world pose and so changes the locals.
						instance.parent = newGo.transform;
						if (canSerializeLocalPosition) instance.localPosition = localPosition;
						if (canSerializeLocalRotation) instance.localRotation = localRotation;
						if (canSerializeLocalScale) instance.localScale = localScale;
						
					};
					GameObjectSerializer.Created += created;
				}
				else {
					Debug.Log(instance.gameObject.name + " found parent: " + parent.name);
					instance.parent = parent.transform;	
					if (canSerializeLocalPosition) instance.localPosition = localPosition;
					if (canSerializeLocalRotation) instance.localRotation = localRotation;
					if (canSerializeLocalScale) instance.localScale = localScale;
				}
			} else {
				if (canSerializeLocalPosition) instance.localPosition = localPosition;
				if (canSerializeLocalRotation) instance.localRotation = localRotation;
				if (canSerializeLocalScale) instance.localScale = localScale;
			}

			// The remaining reflected members load right away, even while reparenting is still
			// deferred.
			DeserializeMembers(instance, context);
		}
	}
}
