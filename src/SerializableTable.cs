/*
 * Holds a saved table as one array of SerializableObject, marked [Serializable] for standard
 * serializers.
 */
namespace SaveIt {
	[System.Serializable]
	public struct SerializableTable {
		public SerializableObject[] Content;
	};
}
