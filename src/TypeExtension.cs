using System;
using UnityEngine;
using System.Text.RegularExpressions;

namespace SaveIt {
	public static class TypeExtension {
		public static string GetSaveItTypeName(this Type type) {
			string name = type.AssemblyQualifiedName;
			name = Regex.Replace(name, @", Version=\d+.\d+.\d+.\d+", string.Empty);
			name = Regex.Replace(name, @", Culture=\w+", string.Empty);
			name = Regex.Replace(name, @", PublicKeyToken=\w+", string.Empty);
			return name;
		}
	}
}
