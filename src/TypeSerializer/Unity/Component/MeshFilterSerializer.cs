/*
 * Handles MeshFilter components with the base component serializer, but keeps the mesh member out
 * of the automatic member pass, so that pass neither saves nor loads it.
 */
using System;
using System.Collections.Generic;
using SaveIt;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.Component
{
    public class MeshFilterSerializer : ComponentSerializer
    {
        public MeshFilterSerializer()
        {
            forbiddenAutoSerializeMemberNames.AddRange(new string[]
			{
			    "mesh"
			});
        }
        public override bool IsUsable(Type type)
        {
            return type == typeof(UnityEngine.MeshFilter);
        }
    }
}
