using System;
using System.Linq;
using SaveIt;
using SaveIt.TableSerializer;
using System.IO;

namespace SaveIt.TableSerializer
{
    /// <summary>
    /// Table Serializer that handles serialization to a memory MemoryStream
    /// </summary>
    public class Memory : BinaryTableSerializer
    {
        /// Objects will be read from this stream
        public MemoryStream Stream = new MemoryStream();

        /// <summary>
        /// Create a new null-stream. Make sure to set the Stream attribute
        /// </summary>
        public Memory() { }

        /// <summary>
        /// Create a stream to read from
        /// </summary>
        /// <param name="stream">Stream to Read from</param>
        public Memory(MemoryStream stream)
        {
            this.Stream = stream;
        }

        public override void Serialize(SerializableTable table)
        {
            // Writes at the current position and does not rewind. The caller has to set Position
            // back to 0 before loading from the same stream.
            SerializeStream(table, Stream);
        }

        public override SerializableTable Deserialize()
        {
            return DeserializeStream(Stream);
        }

        public override bool Exists
        {
            // Checks the length, not the position, so a stream that was written but never rewound
            // still counts as existing.
            get { return Stream != null && Stream.Length > 0; }
        }
    }
}
