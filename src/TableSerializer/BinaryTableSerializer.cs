/*
 * Writes a serialized table in the binary save format and leaves the byte storage to subclasses,
 * which pass their own stream to SerializeStream and DeserializeStream. Every payload starts with
 * an uncompressed header. When compression is flagged or a password is set, the body goes into a
 * single zip entry; otherwise it follows the header directly. Reading parses the header first, so
 * the flags and version stored in the data, not the values this instance started with, decide how
 * the body is unpacked.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace SaveIt.TableSerializer
{
    /// <summary>
    /// A BinaryTableSerializer is used to store serialized SaveIt tables in an efficient format, that is Version, Compression and Encryption safe
    /// </summary>
    public abstract class BinaryTableSerializer : ITableSerializer
    {
        /// <summary>
        /// Written as the first four characters. With BinaryWriter's default UTF-8 encoding these
        /// ASCII letters take four bytes, so the header is 4 + 4 (version) + 1 + 1 = 10 bytes.
        /// </summary>
        public const string FOURCC = "SVIT";
        public const int VERSION = 2;
        /// <summary>
        /// Writers always stamp VERSION. ReadHeader replaces it with the version found in the file,
        /// and every version up to VERSION is read by the same V1Dot0 code.
        /// </summary>
        private int version = VERSION;

        private string password;
        private bool useCompression;

        public abstract void Serialize(SerializableTable table);

        public abstract SerializableTable Deserialize();

        public abstract bool Exists { get; }

        protected void SerializeStream(SerializableTable table, Stream stream)
        {
            BinaryWriter writer = new BinaryWriter(stream);

            WriteHeader(writer);

            // A password on its own also selects the zip path, because the zip stream is what
            // applies the password.
            if (useCompression || !String.IsNullOrEmpty(password))
            {
                var zipOutputStream = new ZipOutputStream(stream);

                if (!String.IsNullOrEmpty(password))
                    zipOutputStream.Password = password;
                
                zipOutputStream.PutNextEntry(new ZipEntry("main"));
                SerializeToStream(zipOutputStream, table);
                // Finish completes the archive without closing the underlying stream, so
                // subclasses can still use its buffer and position afterwards.
                zipOutputStream.Finish();
            }
            else
            {
                SerializeToStream(stream, table);
            }
        }

        protected SerializableTable DeserializeStream(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            ReadHeader(reader);

            // On read, useCompression has just been set from the header, so the stored flag
            // decides whether the body is unzipped.
            if (useCompression || !String.IsNullOrEmpty(password))
            {
                ZipInputStream zipInputStream = new ZipInputStream(stream);

                if (!String.IsNullOrEmpty(password))
                {
                    zipInputStream.Password = password;
                }

                // Only the first entry is read; SerializeStream writes exactly one, named main.
                zipInputStream.GetNextEntry();

                return DeserializeFromStream(zipInputStream);
            }
            else
            {
                return DeserializeFromStream(stream);
            }
        }

        private void SerializeToStream(Stream stream, SerializableTable table)
        {
            BinaryWriter writer = new BinaryWriter(stream);

            if (version <= VERSION)
                BinaryTableSerializerVersions.V1Dot0.Serialize(writer, table);
            else
                throw new SaveItInvalidDataException("Unsupported file version: " + version);
        }

        private SerializableTable DeserializeFromStream(Stream stream)
        {
            BinaryReader reader = new BinaryReader(stream);

            // There is a single format reader, and a header version above VERSION is rejected. For
            // example, 3 is refused while VERSION is 2.
            if (version <= VERSION)
                return BinaryTableSerializerVersions.V1Dot0.Deserialize(reader);
            else
                throw new SaveItInvalidDataException("Unsupported file version: " + version);
        }

        private void ReadHeader(BinaryReader reader)
        {
            char[] rawFileType = reader.ReadChars(4);

            string fileType = new string(rawFileType);
            if (fileType != FOURCC)
                throw new SaveItInvalidDataException("Data is no valid SaveIt format. Wrong FOURCC.");

            version = reader.ReadInt32();

            useCompression = reader.ReadBoolean();

            bool isEncrypted = reader.ReadBoolean();
            // Only the encrypted flag is checked here; the password itself is applied later, by
            // the zip stream.
            if (isEncrypted && String.IsNullOrEmpty(password))
                throw new SaveItInvalidDataException("Data is encrypted but no password was provided.");
        }

        private void WriteHeader(BinaryWriter writer)
        {
            writer.Write(FOURCC.ToCharArray());
            writer.Write(version);
            writer.Write(useCompression);
            writer.Write(!String.IsNullOrEmpty(password));
        }
    }
}
