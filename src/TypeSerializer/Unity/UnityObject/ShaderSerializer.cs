/*
 * Claims the Shader type only, and makes any request to create a Shader instance throw
 * SaveItInvalidOperationException; saving is left to the base serializer.
 */
using System;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.UnityObject {
	public class ShaderSerializer : UnityObjectSerializer {
		public override bool IsUsable(Type type) {
			return type == typeof(Shader);
		}

		protected override object CreateInstance(LoadContext context, Type type) {
			throw new SaveItInvalidOperationException("Shader can not be serialized and deserialized. You need to run the SaveIt verification tool to fix this.");
		}
	}
}
