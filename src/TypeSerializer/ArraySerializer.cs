/*
 * Writes an array of any rank as its rank, the length of each dimension, and then every element in
 * the order ArrayHelper flattens them. It rebuilds the array by reading the same sequence back.
 * Elements are loaded through callbacks into a flat buffer, and the buffer is copied into the
 * array once every element has arrived.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace SaveIt.TypeSerializer
{
    /// <summary>
    /// Array serializer to handle Array serialization
    /// </summary>
    public class ArraySerializer : ITypeSerializer
    {
        public bool IsUsable(Type type)
        {
            return type.IsArray;
        }

        public void Serialize(object what, SaveContext context)
        {
            Array array = (Array)what;
            context.Save(array.Rank);
            for (int dimension = 0; dimension < array.Rank; dimension++)
            {
                context.Save(array.GetLength(dimension));
            }

            // On load, ArrayHelper.Dimensionalize has to walk the dimensions in the same order
            // that this flattening produced.
            List<object> savedValues = ArrayHelper.FlattenMulti(array, null, 0, null);
            for (int i = 0; i < savedValues.Count; i++)
            {
                context.Save(savedValues[i]);
            }
        }

        public void Deserialize(Type type, LoadContext context)
        {
            int rank = context.Load<int>();
            if (rank != type.GetArrayRank())
                throw new SaveItInvalidDataException("Invalid array rank: " + rank);
            List<object> lengths = new List<object>();
            int resultantLength = 1; //A zero-length array is valid
            for (int dim = 0; dim < rank; dim++)
            {
                int len = context.Load<int>();
                // Guards the running product against overflow. With 65536 elements so far and
                // another length of 65536, int.MaxValue / 65536 is 32767, so the load fails
                // instead of wrapping. A length of 0 skips the division and makes the total 0.
                if (len < 0 || (len > 0 && resultantLength > int.MaxValue / len))
                    throw new SaveItInvalidDataException("Invalid array length: " + len);
                resultantLength *= len;
                lengths.Add(len);
            }

            //create array
            object array = context.CurrentInstance;
            if (context.CurrentInstance == null)
            {
                // The lengths become constructor arguments, so lengths 3 and 4 for an int[,]
                // create a 3 by 4 array of 12 elements.
                array = Activator.CreateInstance(type, lengths.ToArray());
                context.CurrentInstance = array;
            }

            object[] rawValues = new object[resultantLength];
            int loadCount = 0;
            Action onFinishedLoading = () =>
            {
                Array castArray = (Array)array;
                int idx = 0;
                ArrayHelper.Dimensionalize(rawValues, castArray, 0, ref idx, null);
            };

            //load array elements
            for (int i = 0; i < resultantLength; i++)
            {
                // Copies the loop index so each callback stores into its own slot, even if it runs
                // after the loop has ended.
                int index = i;
                context.Load((result) =>
                {
                    rawValues[index] = result;
                    loadCount++;
                    // The array is filled only when the last callback arrives, whatever order the
                    // callbacks come in.
                    if (loadCount == resultantLength)
                    {
                        onFinishedLoading();
                    }
                });
            }

            //handle zero-length arrays immediately instead of in the loop above
            if (resultantLength == 0)
            {
                onFinishedLoading();
            }
        }
    }
}
