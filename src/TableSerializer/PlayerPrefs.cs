using System;
using System.Linq;
using System.Text;
using SaveIt;
using SaveIt.TableSerializer;
using System.IO;
using UnityEngine;


namespace SaveIt.TableSerializer
{
    /// <summary>
    /// Table Serializer that handles serialization to and from UnityEngines Player Preferences
    /// </summary>
    public class PlayerPrefs : BinaryTableSerializer
    {
        /// The name of the preference
        private string name;

        /// <summary>
        /// Creates a PlayerPrefs serializer that handles serialization to and from PlayerPrefs
        /// </summary>
        /// <param name="name">The name of the preference</param>
        public PlayerPrefs(string name)
        {
            this.name = name;
        }

        public override void Serialize(SerializableTable table)
        {
            MemoryStream memStream = new MemoryStream();
            SerializeStream(table, memStream);

            // GetBuffer returns the whole capacity, so unused trailing zero bytes are encoded as
            // well. Reading stops at the end of the table, so they are never parsed.
            string base64 = Convert.ToBase64String(memStream.GetBuffer());

            UnityEngine.PlayerPrefs.SetString(name, base64);
            // Save writes the preferences to disk at once, so the save survives an abnormal exit.
            UnityEngine.PlayerPrefs.Save();
        }

        public override SerializableTable Deserialize()
        {
            // If the key is missing, GetString returns an empty string, which decodes to no bytes,
            // and ReadHeader then fails.
            string base64 = UnityEngine.PlayerPrefs.GetString(name);
            MemoryStream memStream = new MemoryStream(Convert.FromBase64String(base64));

            return DeserializeStream(memStream);
        }

        public override bool Exists
        {
            get { return UnityEngine.PlayerPrefs.HasKey(name); }
        }
    }
}
