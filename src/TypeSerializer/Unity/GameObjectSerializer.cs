/*
 * Saves and restores a Unity GameObject under bracketed keys: its unique id, its own members, an
 * optional prefab name, its children's names, and an indexed list of component type names and
 * values. Loading reuses the scene object that has the saved id, otherwise instantiates the
 * matching prefab resource, otherwise creates an empty GameObject. It then loads the components
 * with the Saveable first, destroys any children and components the save doesn't list, and finally
 * raises the static Created callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace SaveIt.TypeSerializer.Unity {
	/// <summary>
	/// Serializer for GameObject.
	/// </summary>
	public class GameObjectSerializer : ClassSerializer {
		/// <summary>
		/// Static callback shared by all instances, invoked with the loaded GameObject and its
		/// unique id; it is only called when it has subscribers and the object is still alive.
		/// </summary>
		public static Action<GameObject, string> Created;

		public GameObjectSerializer() {
		}

		public override bool IsUsable(Type type) {
			return type == typeof(GameObject);
		}

		public override void Serialize(object what, SaveContext context) {
			GameObject instance = what as GameObject;

			// instance ID
			context.Save(UniqueIdentifier.GetUniqueId(instance), "[UniqueId]");

			SerializeMembers(what, context, null);

			Saveable saveable = instance.GetComponent<Saveable>();

			// find resource
			if (saveable != null && saveable.Prefab != null) {
				ResourceEntry[] resourceEntries = context.ResourceEntries;
				// The match needs both the prefab's name and the GameObject type name; if no entry
				// matches, no prefab path is saved.
				ResourceEntry resourceEntry = resourceEntries.FirstOrDefault(entry => entry.Name == saveable.Prefab.name
				                                                                      &&
				                                                                      entry.TypeName ==
				                                                                      typeof (GameObject).FullName);
				if (resourceEntry != null) {
					context.Save(resourceEntry.Name, "[PrefabPath]");
				}
			}

			// children
			if (saveable == null || saveable.SaveChildren) {
				// Children are recorded by name only; on load, children with the same name are
				// matched in order.
				context.Save(instance.transform.childCount, "[ChildCount]");
				for (int index = 0; index < instance.transform.childCount; ++index) {
					context.Save(instance.transform.GetChild(index).name, "[Child." + index + "]");
				}
			}

			// components
			UnityEngine.Component[] components = instance.GetComponents<UnityEngine.Component>();
			// Counts only the components actually written, so the keys stay contiguous even when
			// nulls or ignored components are skipped; e.g. [Transform, null, Light] yields
			// indices 0 and 1 and a ComponentCount of 2.
			int componentIndex = 0;
			for (int index = 0; index < components.Length; ++index) {
				if (components[index] == null) {
					continue;
				}

				// check if we need to ignore that component
				if (saveable != null && saveable.ComponentsToIgnore.Contains(components[index].GetType())) {
					continue;
				}

				// Only components whose exact runtime type is Behaviour take the else branch;
				// their name is taken from ToString instead, with every occurrence of the instance
				// name, the parentheses and "UnityEngine." removed, and it is stored with a '$'
				// prefix.
				if (components[index].GetType() != typeof (UnityEngine.Behaviour)) {
					context.Save(components[index].GetType().GetSaveItTypeName(), "[Component." + componentIndex + ".Type]");
				}
				else {
					string systemTypeName = components[index].ToString().Replace(instance.name, string.Empty).Replace("(", string.Empty).Replace(")", string.Empty).Trim().Replace("UnityEngine.", string.Empty);
					context.Save("$" + systemTypeName, "[Component." + componentIndex + ".Type]");
				}

				context.Save(components[index], "[Component." + componentIndex + ".Value]");

				componentIndex++;
			}

			// Written after the loop because the count of saved components is only known once
			// skipped entries are excluded.
			context.Save(componentIndex, "[ComponentCount]");
		}

		public override void Deserialize(Type type, LoadContext context) {
			string uniqueId = context.Load<string>("[UniqueId]");

			GameObject instance = UniqueIdentifier.FindGameObjectWithUniqueId(uniqueId);
			// The prefab is only used when no object with the saved id exists; the saved name must
			// still be among the ResourceEntries, or resourceEntry is null when Resource is read.
			if (instance == null && context.Exists("[PrefabPath]")) {
				string prefabPath = context.Load<string>("[PrefabPath]");
				ResourceEntry resourceEntry = context.ResourceEntries.FirstOrDefault(entry => entry.Name == prefabPath
				                                                                             && entry.TypeName == typeof (GameObject).FullName);
				instance = (GameObject) Object.Instantiate(resourceEntry.Resource);
			}
			else if (instance == null) {
				instance = new GameObject();
			}
			context.CurrentInstance = instance;

			DeserializeMembers(instance, context, null);

			int numberOfComponents = context.Load<int>("[ComponentCount]");
			// The saved Saveable is loaded first, so that the children and the other components
			// see its settings.
			string saveableType = typeof(Saveable).GetSaveItTypeName();
			// OrderBy on a bool puts false before true, so the Saveable entry comes first; the
			// sort is stable, so the rest keep their saved order, e.g. types [Transform, Light,
			// Saveable] load as indices 2, 0, 1.
			foreach (int index in Enumerable.Range(0, numberOfComponents).OrderBy(index => context.Load<string>("[Component." + index + ".Type]") != saveableType)) {
				string fullyQualifiedType = context.Load<string>("[Component." + index + ".Type]");
				Type componentType;
				// A '$' entry is resolved by name on this instance and skipped if absent; any
				// other entry is resolved with Type.GetType from the stored name.
				if (fullyQualifiedType[0] == '$') {
					UnityEngine.Component component = instance.GetComponent(fullyQualifiedType.Remove(0, 1));
					if (component == null) {
						continue;
					}
					componentType = component.GetType();
				}
				else {
					componentType = Type.GetType(fullyQualifiedType);
				}
				context.LoadComponent("[Component." + index + ".Value]", instance, componentType);
			}

			// Cleanup runs only after every component has loaded, so it reads the Saveable
			// settings as they were restored.
			CleanChildren(context, instance);

			CleanComponents(context, instance);

			NotifyGameObjectCreation(uniqueId, instance);
		}

		/// <summary>
		/// Rebuilds the list of components the save names, resolving type names the same way
		/// Deserialize does, then destroys every other component on the instance unless the
		/// Saveable ignores its type.
		/// </summary>
		private void CleanComponents(LoadContext context, GameObject instance) {
			Saveable saveable = instance.GetComponent<Saveable>();

			int numberOfComponents = context.Load<int>("[ComponentCount]");
			List<UnityEngine.Component> serializedComponents = new List<UnityEngine.Component>();
			for (int index = 0; index < numberOfComponents; ++index) {
				string fullyQualifiedType = context.Load<string>("[Component." + index + ".Type]");

				UnityEngine.Component component;
				if (fullyQualifiedType[0] == '$') {
					component = instance.GetComponent(fullyQualifiedType.Remove(0, 1));
				}
				else {
					component = instance.GetComponent(Type.GetType(fullyQualifiedType));
				}

				if (component != null) {
					serializedComponents.Add(component);
				}
			}

			UnityEngine.Component[] instanceComponents = instance.GetComponents<UnityEngine.Component>();
			var componentsToDestroy = instanceComponents.Except(serializedComponents)
				.Where(c => saveable == null || !saveable.ComponentsToIgnore.Contains(c.GetType())).ToArray();
			// Repeats while a pass destroys something, since DestroyImmediate can fail while
			// another component still depends on it; what can never be destroyed is left.
			while (componentsToDestroy.Any(c => c != null)) {
				// Unity makes a destroyed object compare equal to null, so this counts survivors;
				// the loop ends once a pass removes none, e.g. 3 pending, a pass removes 2, then
				// the next pass removes 0 or 1 and the loop stops.
				int left = componentsToDestroy.Count(c => c != null);
				foreach (var component in componentsToDestroy) {
					if (saveable == null || !saveable.ComponentsToIgnore.Contains(component.GetType())) {
						Object.DestroyImmediate(component);
					}
				}
				if (componentsToDestroy.Count(c => c != null) == left) {
					break;
				}
			}
		}

		/// <summary>
		/// Uses the same SaveChildren check as Serialize, but on the Saveable as loaded. Each saved
		/// name claims the first unclaimed child with that name, and unclaimed children are
		/// destroyed, e.g. children [A, A, B] with saved names [A, B] lose the second A.
		/// </summary>
		private static void CleanChildren(LoadContext context, GameObject instance) {
			Saveable saveable = instance.GetComponent<Saveable>();
			if (saveable == null || saveable.SaveChildren) {
				var instanceChildren = new List<Transform>();
				for (int index = 0; index < instance.transform.childCount; ++index) {
					instanceChildren.Add(instance.transform.GetChild(index));
				}

				int numberOfChildren = context.Load<int>("[ChildCount]");
				var serializedChildren = new List<Transform>();
				for (int index = 0; index < numberOfChildren; ++index) {
					string childName = context.Load<string>("[Child." + index + "]");
					Transform child = instanceChildren.FirstOrDefault(candidate => candidate.name == childName && !serializedChildren.Contains(candidate));
					// Unity's bool conversion is false for null or destroyed objects, so unmatched
					// names add nothing.
					if (child) {
						serializedChildren.Add(child);
					}
				}

				var childrenToDestroy = instanceChildren.Except(serializedChildren).ToArray();
				foreach (var child in childrenToDestroy) {
					Object.DestroyImmediate(child.gameObject);
				}
			}
		}

		/// <summary>
		/// Logs the name and invokes Created only when there are subscribers and the instance has
		/// not been destroyed.
		/// </summary>
		private void NotifyGameObjectCreation(string uniqueId, GameObject instance) {
			if (Created != null && instance) {
				Debug.Log(instance.name + " has been created.");
				Created(instance, uniqueId);
			}
		}
	}
}
