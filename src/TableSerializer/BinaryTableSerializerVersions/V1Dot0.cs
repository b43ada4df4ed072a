/*
 * Reads and writes a SerializableTable in a binary layout: an object count, then for each object
 * its Id, type name and property count, then for each property its name, a has-value flag and,
 * when the flag is set, the declared type name, the runtime type name and the value written by
 * Helper. DeserializeObject must read these fields in exactly the order SerializeObject writes
 * them.
 */
using System;
using System.IO;
using UnityEngine;

namespace SaveIt.TableSerializer.BinaryTableSerializerVersions
{
    class V1Dot0
    {
        public static void Serialize(BinaryWriter writer, SerializableTable table)
        {
            writer.Write(table.Content.Length);
            foreach (var serializableObject in table.Content)
            {
                SerializeObject(writer, serializableObject);
            }
            writer.Flush();
        }

        public static void SerializeObject(BinaryWriter writer, SerializableObject entry)
        {
            writer.Write(entry.Id);
            // A null type name is written as empty, so it reads back as an empty string, not null.
            writer.Write(entry.TypeName ?? String.Empty);
            writer.Write(entry.Properties.Count);
            foreach (Property property in entry.Properties)
            {
                writer.Write(property.Name);

                if (property.Value != null)
                {
                    writer.Write(true);
                    // Two type names are kept: the property's declared one, and the value's
                    // runtime one that tells ReadValue how to decode the bytes that follow.
                    writer.Write(property.TypeName);
                    writer.Write(property.Value.GetType().GetSaveItTypeName());
                    Helper.WriteValue(property.Value, writer);
                }
                else
                {
                    writer.Write(false);
                }
            }
        }

        public static SerializableTable Deserialize(BinaryReader reader)
        {
            SerializableTable table = new SerializableTable();

            int count = reader.ReadInt32();
            table.Content = new SerializableObject[count];
            for (int i = 0; i < count; i++)
            {
                SerializableObject entry = DeserializeObject(reader);
                table.Content[i] = entry;
            }

            return table;
        }

        public static SerializableObject DeserializeObject(BinaryReader reader)
        {
            SerializableObject entry = new SerializableObject();
            entry.Id = reader.ReadInt32();
            entry.TypeName = reader.ReadString();

            int propertyCount = reader.ReadInt32();
            for (int i = 0; i < propertyCount; i++)
            {
                Property property = new Property();
                entry.Properties.Add(property);
                property.Name = reader.ReadString();
                bool hasValue = reader.ReadBoolean();

                if (hasValue)
                {
                    property.TypeName = reader.ReadString();
                    string typeName = reader.ReadString();
                    // The runtime type name is resolved with Type.GetType; a null result is only
                    // logged, and ReadValue is still called with it.
                    var valueType = System.Type.GetType(typeName);
                    if (valueType == null)
                    {
                        Debug.LogError(typeName + " is no valid type.");
                    }
                    property.Value = Helper.ReadValue(reader, valueType);
                }

            }

            return entry;
        }

    }
}
