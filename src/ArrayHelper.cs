/*
 * Converts between flat sequences and multidimensional arrays. Dimensionalize and FlattenMulti
 * both visit indices in row-major order, with the last dimension changing fastest, so flattening
 * an array and then dimensionalizing it into an array of the same shape restores it. Flatten
 * instead unwraps nested (jagged) arrays depth-first.
 */
using System.Collections.Generic;
using System;

namespace SaveIt {
	public static class ArrayHelper {
		/// <summary>
		/// Recurses one dimension per call and fills only at the last rank, reading source
		/// sequentially through the shared ref offset. For example, a 2x3 destination takes
		/// source[0..2] into [0,0],[0,1],[0,2], then source[3..5] into row 1. Source must hold at
		/// least the product of all lengths, counted from the starting offset.
		/// </summary>
		public static Array Dimensionalize(Array source, Array destination, int rank, ref int offset, List<int> index) {
			if (index == null) index = new List<int>();
			
			if (rank < destination.Rank - 1) {
				for (var i = 0; i < destination.GetLength(rank); i++) {
					var newIndex = new List<int>(index);
					newIndex.Add(i);
					Dimensionalize(source, destination, rank + 1, ref offset, newIndex);
				}
			} else {
				for (var i = 0; i < destination.GetLength(rank); i++) {
					var value = source.GetValue(offset++);
					
					var finalIndex = new List<int>(index);
					finalIndex.Add(i);
					destination.SetValue(value, finalIndex.ToArray());
				}
			}
			
			return destination;
		}

		/// <summary>
		/// Null elements are dropped, and arrays nested at any depth are expanded in place.
		/// </summary>
		public static List<object> Flatten(Array array) {
			var acc = new List<object>();
			
			foreach (var element in array) {
				if (element != null) {
					if (element is Array) {
						foreach (var flattenedElement in Flatten((Array)element)) acc.Add(flattenedElement);
					} else acc.Add(element);
				}
			}

			return acc;
		}

		/// <summary>
		/// All recursive calls append to the same destination list, so the order matches what
		/// Dimensionalize reads back.
		/// </summary>
		public static List<object> FlattenMulti(Array source, List<object> destination, int rank, List<int> index) {
			if (index == null) index = new List<int>();
			if (destination == null) destination = new List<object>();
			
			if (rank < source.Rank - 1) {
				for (var i = 0; i < source.GetLength(rank); i++) {
					var newIndex = new List<int>(index);
					newIndex.Add(i);
					FlattenMulti(source, destination, rank + 1, newIndex);
				}
			} else {
				for (var i = 0; i < source.GetLength(rank); i++) {
					var finalIndex = new List<int>(index);
					finalIndex.Add(i);
					var value = source.GetValue(finalIndex.ToArray());
					destination.Add(value);
				}
			}
			
			return destination;
		}
	}
}
