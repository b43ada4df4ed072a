/*
 * Claims exactly UnityEngine.Mesh, not its subclasses, and serializes it with the
 * UnityObjectSerializer behaviour unchanged.
 */
using UnityEngine;
using System;

namespace SaveIt.TypeSerializer.Unity.UnityObject
{
    public class MeshSerializer : UnityObjectSerializer 
    {
        public override bool IsUsable(Type type)
        {
            return type == typeof(UnityEngine.Mesh);
        }

        public override void Serialize(object what, SaveIt.SaveContext context)
        {
            base.Serialize(what, context);
        }
    }
}
