/*
 * Picks a storage backend once, from the name. Names beginning "http:" or "https:" (any case) use
 * Web. Web-player builds use PlayerPrefs, keyed by the file-name part. Everything else uses File.
 * Every member forwards to that backend.
 */
using System.IO;
using UnityEngine;

namespace SaveIt.TableSerializer {
	public class Smart : ITableSerializer {
		private string name;
		BinaryTableSerializer tableSerializer;

		public Smart(string name) {
			this.name = name;
			if (name.ToLower().StartsWith("http:") || name.ToLower().StartsWith("https:"))
				this.tableSerializer = new Web(name);
			else if (Application.isWebPlayer)
				this.tableSerializer = new PlayerPrefs(Path.GetFileName(name));
			else
				this.tableSerializer = new File(name);
		}

		public SerializableTable Deserialize() {
			return tableSerializer.Deserialize();
		}

		public void Serialize(SerializableTable table) {
			tableSerializer.Serialize(table);
		}

		public bool Exists {
			get {
				return tableSerializer.Exists;
			}
		}
	}
}
