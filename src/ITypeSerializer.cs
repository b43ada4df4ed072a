using System;

namespace SaveIt {
	/// <summary>
	/// This interface provides the methods needed
	/// for the serialization process.
	/// 
	/// Every serializer for e.g. an user-defined
	/// class has to implement this interface.
	/// </summary>
	public interface ITypeSerializer {
		/// <summary>
		/// Returns whether this serializer handles the given type.
		/// </summary>
		bool IsUsable(Type type);

		void Serialize(object what, SaveContext context);

		/// <summary>
		/// Only the type is passed; implementations reach the instance being filled through the
		/// context.
		/// </summary>
		void Deserialize(Type type, LoadContext context);
	}
}
