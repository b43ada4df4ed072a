/*
 * Pairs a name and type name with a Unity asset reference.
 */
using System;
using UnityEngine;

namespace SaveIt {
	[Serializable]
	public class ResourceEntry {
		public string Name;
		public string TypeName;
		public UnityEngine.Object Resource;
	}
}
