/*
 * Contract for loading, saving and checking the existence of a stored SerializableTable.
 */
namespace SaveIt {
	public interface ITableSerializer {
		SerializableTable Deserialize();

		void Serialize(SerializableTable table);

		bool Exists { get; }
	}
}
