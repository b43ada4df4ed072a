/*
 * Writes and reads values with BinaryWriter and BinaryReader: primitives, strings, decimals,
 * enums, a fixed set of Unity structs, and arrays of any rank or nesting built from them.
 * WriteArray flattens an array behind a header of element type name, rank and lengths and calls
 * WriteValue for each element, and WriteValue calls back into WriteArray for nested arrays.
 * ReadArray and ReadValue read in exactly that order, so each write format must change together
 * with its read. Enums travel as their name strings. On read, the type name is checked against the
 * allowed set and the element count is bounded before the array is built.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using UnityEngine;
using SaveIt;

namespace SaveIt.TableSerializer.BinaryTableSerializerVersions
{
    class Helper
    {

        /// <summary>
        /// Unity structs encoded component by component; besides primitives, strings, decimals and
        /// enums, IsReadableType accepts only these.
        /// </summary>
        public static Type[] AllowedStructs = 
        {
            typeof(Vector2),
            typeof(Vector3),
            typeof(Vector4),
            typeof(Quaternion),
            typeof(Color),
            typeof(Color32)
        };

        public static void WriteArray(Array array, BinaryWriter writer)
        {
            // Header layout: element type name, rank, each dimension length, then all elements in
            // flattened order. An array holding nulls stores its rank negated, and a flag before
            // each element that tells whether a value follows.
            List<object> flat = ArrayHelper.FlattenMulti(array, null, 0, null);
            // One null element makes the whole array carry a presence flag before every element.
            bool hasNulls = flat.Contains(null);

            // ReadArray resolves this string with Type.GetType, so it must name a type that
            // resolves and passes IsReadableType on the reading side.
            writer.Write(array.GetType().GetElementType().GetSaveItTypeName());
            // Example: a 2x3 int array writes rank 2, lengths 2 and 3, then six ints; a string
            // array {"a", null} writes rank -1, length 2, then true, "a", false.
            writer.Write(hasNulls ? -array.Rank : array.Rank);
            for (int i = 0; i < array.Rank; i++)
            {
                writer.Write(array.GetLength(i));
            }

            foreach (var value in flat)
            {
                if (hasNulls)
                {
                    writer.Write(value != null);
                }
                if (value != null)
                {
                    WriteValue(value, writer);
                }
            }
        }

        public static void WriteValue(object value, BinaryWriter writer)
        {
            var valueType = value.GetType();

            // Take care of the array that possibly contains other nested arrays
            // Ex: Vector3[][].
            if (valueType.IsArray)
            {
                WriteArray((Array)value, writer);
                return;
            }

            if (valueType.IsEnum)
            {
                // An enum becomes its name string and falls through to the string Write overload
                // at the end.
                valueType = typeof(string);
                value = value.ToString();
            }

            // Each struct writes its components in a fixed order that ReadValue reads back in the
            // same order: four-byte floats for vectors, quaternions and Color, single bytes for
            // Color32.
            if (valueType == typeof(Vector2))
            {
                Vector2 vector = (Vector2)value;
                writer.Write(vector.x);
                writer.Write(vector.y);
                return;
            }

            if (valueType == typeof(Vector3))
            {
                Vector3 vector = (Vector3)value;
                writer.Write(vector.x);
                writer.Write(vector.y);
                writer.Write(vector.z);
                return;
            }

            if (valueType == typeof(Vector4))
            {
                Vector4 vector = (Vector4)value;
                writer.Write(vector.x);
                writer.Write(vector.y);
                writer.Write(vector.z);
                writer.Write(vector.w);
                return;
            }

            if (valueType == typeof(Quaternion))
            {
                Quaternion quaternion = (Quaternion)value;
                writer.Write(quaternion.x);
                writer.Write(quaternion.y);
                writer.Write(quaternion.z);
                writer.Write(quaternion.w);
                return;
            }

            if (valueType == typeof(Color))
            {
                Color color = (Color)value;
                writer.Write(color.r);
                writer.Write(color.g);
                writer.Write(color.b);
                writer.Write(color.a);
                return;
            }

            if (valueType == typeof(Color32))
            {
                Color32 color = (Color32)value;
                writer.Write(color.r);
                writer.Write(color.g);
                writer.Write(color.b);
                writer.Write(color.a);
                return;
            }

            try
            {
                // Other types go by reflection to the BinaryWriter.Write overload whose parameter
                // type matches exactly; with no match GetMethod returns null, Invoke then throws,
                // and the value and its type are logged before the exception is rethrown.
                var methodInfo = writer.GetType().GetMethod("Write", new Type[] { valueType });
                methodInfo.Invoke(writer, new object[] { value });
            }
            catch
            {
                Debug.LogError(value.ToString() + " (" + valueType + ")");
                throw;
            }
        }

        public static Array ReadArray(BinaryReader reader)
        {
            string typeName = reader.ReadString();
            // The type name comes from the data, so it must resolve and pass IsReadableType before
            // any size is read.
            var type = Type.GetType(typeName);
            if (!IsReadableType(type))
            {
                throw new SaveItInvalidDataException("Unknown type '" + typeName + "'.");
            }

            int rank = reader.ReadInt32();
            // A negative rank marks the presence flags that WriteArray adds when the array holds
            // nulls.
            bool hasNulls = rank < 0;
            if (hasNulls)
            {
                rank = -rank;
            }
            // Rank 0 fails here, and so does int.MinValue, because negating it in unchecked
            // arithmetic leaves it negative.
            if (rank < 1)
            {
                throw new SaveItInvalidDataException("Invalid array rank " + rank + ".");
            }
            List<int> dimensions = new List<int>();

            // The running product is a long checked after each dimension, so lengths such as 65536
            // and 65536, whose product is 4294967296, are rejected instead of wrapping; any zero
            // length gives an empty array.
            long total = 1;
            for (int i = 0; i < rank; i++)
            {
                int length = reader.ReadInt32();
                if (length < 0)
                {
                    throw new SaveItInvalidDataException("Invalid array length " + length + ".");
                }
                total *= length;
                if (total > int.MaxValue)
                {
                    throw new SaveItInvalidDataException("Invalid array size.");
                }
                dimensions.Add(length);
            }

            // Elements are read before the array is allocated, so that the
            // allocation never exceeds what the data actually contains.
            var flat = new List<object>();

            for (int i = 0; i < total; i++)
            {
                // With flags, false means null and no bytes follow; a nested array element reads
                // its own header through ReadValue.
                var value = hasNulls && !reader.ReadBoolean() ? null : ReadValue(reader, type);
                flat.Add(value);
            }

            var destination = Array.CreateInstance(type, dimensions.ToArray());

            int incrementor = 0;
            // Refills the flat list into the multidimensional array in the same order
            // FlattenMulti produced it.
            ArrayHelper.Dimensionalize(flat.ToArray(), destination, 0, ref incrementor, null);

            return destination;
        }

        /// <summary>
        /// Array types are judged by their element type, recursively, so int[][] is readable and
        /// object[] is not; a name that Type.GetType could not resolve arrives as null and is
        /// rejected.
        /// </summary>
        private static bool IsReadableType(Type type)
        {
            if (type == null)
            {
                return false;
            }
            if (type.IsArray)
            {
                return IsReadableType(type.GetElementType());
            }
            return type.IsPrimitive || type == typeof(string) || type == typeof(decimal) ||
                type.IsEnum || Array.IndexOf(AllowedStructs, type) >= 0;
        }

        /// <summary>
        /// Each branch reads exactly what the matching WriteValue branch wrote; a type without a
        /// branch throws SaveItInvalidDataException.
        /// </summary>
        public static object ReadValue(BinaryReader reader, Type type)
        {
            if (type.IsArray)
            {
                return ReadArray(reader);
            }
            if (type == typeof(Boolean))
            {
                return reader.ReadBoolean();
            }
            if (type == typeof(byte))
            {
                return reader.ReadByte();
            }
            if (type == typeof(char))
            {
                return reader.ReadChar();
            }
            if (type == typeof(decimal))
            {
                return reader.ReadDecimal();
            }
            if (type == typeof(double))
            {
                return reader.ReadDouble();
            }
            if (type == typeof(Int16))
            {
                return reader.ReadInt16();
            }
            if (type == typeof(int))
            {
                return reader.ReadInt32();
            }
            if (type == typeof(Int64))
            {
                return reader.ReadInt64();
            }
            if (type == typeof(sbyte))
            {
                return reader.ReadSByte();
            }
            if (type == typeof(float))
            {
                return reader.ReadSingle();
            }
            if (type == typeof(string))
            {
                return reader.ReadString();
            }
            if (type == typeof(UInt16))
            {
                return reader.ReadUInt16();
            }
            if (type == typeof(UInt32))
            {
                return reader.ReadUInt32();
            }
            if (type == typeof(UInt64))
            {
                return reader.ReadUInt64();
            }
            if (type.IsEnum)
            {
                // Enums are parsed by name, so a name not defined in the enum makes Enum.Parse
                // throw.
                string valueStr = reader.ReadString();
                return Enum.Parse(type, valueStr);
            }
            if (type == typeof(Vector2))
            {
                float x = reader.ReadSingle();
                float y = reader.ReadSingle();

                return new Vector2(x, y);
            }
            if (type == typeof(Vector3))
            {
                float x = reader.ReadSingle();
                float y = reader.ReadSingle();
                float z = reader.ReadSingle();

                return new Vector3(x, y, z);
            }
            if (type == typeof(Vector4))
            {
                float x = reader.ReadSingle();
                float y = reader.ReadSingle();
                float z = reader.ReadSingle();
                float w = reader.ReadSingle();

                return new Vector4(x, y, z, w);
            }
            if (type == typeof(Quaternion))
            {
                float x = reader.ReadSingle();
                float y = reader.ReadSingle();
                float z = reader.ReadSingle();
                float w = reader.ReadSingle();

                return new Quaternion(x, y, z, w);
            }
            if (type == typeof(Color))
            {
                float r = reader.ReadSingle();
                float g = reader.ReadSingle();
                float b = reader.ReadSingle();
                float a = reader.ReadSingle();

                return new Color(r, g, b, a);
            }
            if (type == typeof(Color32))
            {
                byte r = reader.ReadByte();
                byte g = reader.ReadByte();
                byte b = reader.ReadByte();
                byte a = reader.ReadByte();

                return new Color32(r, g, b, a);
            }

            throw new SaveItInvalidDataException("Unknown type '" + type.GetSaveItTypeName() + "'.");
        }
    }
}
