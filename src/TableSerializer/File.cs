using System;
using System.Linq;
using SaveIt;
using SaveIt.TableSerializer;
using System.IO;

namespace SaveIt.TableSerializer
{
    /// <summary>
    /// Table Serializer that handles serialization to and from files
    /// </summary>
    public class File : BinaryTableSerializer
    {
        private string name;

        /// <summary>
        /// Creates a new Filesystem Serializer
        /// </summary>
        /// <param name="name"> The name of the file, file extension recommended as .saveIt</param>
        public File(string name)
        {
            this.name = name;
            // A dot anywhere in the name counts as an extension, so "saves.v1/game" gets no
            // ".saveIt" added.
            if (!this.name.Contains("."))
            {
                this.name += ".saveIt";
            }
        }

        public override void Serialize(SerializableTable table)
        {
            MemoryStream memStream = new MemoryStream();
            // The whole save is built in memory first, so the file is created only after
            // serialization has succeeded.
            SerializeStream(table, memStream);

            using (var writer = new FileStream(name, FileMode.Create))
            {
                // Position is the number of bytes written, so the unused capacity of GetBuffer is
                // cut off.
                writer.Write(memStream.GetBuffer(), 0, (int)memStream.Position);
            }
        }

        public override SerializableTable Deserialize()
        {
            MemoryStream memStream = new MemoryStream();

            using (var reader = new FileStream(this.name, FileMode.Open))
            {
                memStream.SetLength(reader.Length);
                // A single Read is assumed to fill the buffer; the stream stays at position 0,
                // which is where DeserializeStream reads from.
                reader.Read(memStream.GetBuffer(), 0, (int)reader.Length);
            }

            return DeserializeStream(memStream);
        }

        public override bool Exists
        {
            get { return System.IO.File.Exists(name); }
        }
    }
}
