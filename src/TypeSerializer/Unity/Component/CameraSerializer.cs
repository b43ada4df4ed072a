/*
 * Handles Camera components through the shared component serializer, keeping two matrices out of
 * its automatic member pass. Loading is left entirely to the base implementation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SaveIt;

namespace SaveIt.TypeSerializer.Unity.Component
{
    /// <summary>
    /// Serializes a UnityEngine.Camera object
    /// </summary>
    public class CameraSerializer : ComponentSerializer
    {
        public CameraSerializer()
        {
            // Names on this list are skipped by the automatic pass, so neither matrix is written
            // or restored.
            forbiddenAutoSerializeMemberNames.AddRange(new string[]
			{
			    "projectionMatrix",
                "worldToCameraMatrix"
			});
        }

        public override bool IsUsable(Type type)
        {
            return type == typeof(UnityEngine.Camera);
        }

        public override void Deserialize(Type type, LoadContext context)
        {
            base.Deserialize(type, context);
        }
    }
}
