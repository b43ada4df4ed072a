/*
 * Serializes Material objects. The main color and texture members are kept out of the automatic
 * pass and written explicitly, but only when the material's shader has the matching property.
 * Loading first builds the material from its saved shader, then restores whichever of those
 * members were saved.
 */
using System;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.UnityObject
{
    /// <summary>
    /// Serializes a UnityEngine.Material object
    /// </summary>
    public class MaterialSerializer : UnityObjectSerializer
    {
        public MaterialSerializer()
        {
            forbiddenAutoSerializeMemberNames.AddRange(new string[]
			{
			    "color",
			    "mainTexture",
                "mainTextureOffset",
                "mainTextureScale"
			}
			);
        }

        public override bool IsUsable(Type type)
        {
            return type == typeof(UnityEngine.Material);
        }

        public override void Serialize(object what, SaveContext context)
        {
            base.Serialize(what, context);

            var material = (UnityEngine.Material)what;
            // _Color backs color, and _MainTex backs mainTexture with its offset and scale, so a
            // shader without _MainTex saves none of those three.
            if (material.HasProperty("_Color"))
                context.SaveMember("color");
            if (material.HasProperty("_MainTex"))
            {
                context.SaveMember("mainTexture");
                context.SaveMember("mainTextureOffset");
                context.SaveMember("mainTextureScale");
            }
        }

        public override void Deserialize(Type type, LoadContext context)
        {
            base.Deserialize(type, context);

            // Each member is loaded only if it was saved, mirroring the property checks in
            // Serialize.
            if (context.MemberExists("color"))
            {
                context.LoadMember("color");
            }
            if (context.MemberExists("mainTexture"))
            {
                context.LoadMember("mainTexture");
            }
            if (context.MemberExists("mainTextureOffset"))
            {
                context.LoadMember("mainTextureOffset");
            }
            if (context.MemberExists("mainTextureScale"))
            {
                context.LoadMember("mainTextureScale");
            }
        }

        protected override object CreateInstance(LoadContext context, Type type)
        {
            // A Material is constructed from a Shader, so the saved shader entry is loaded before
            // the instance exists.
            var shader = context.Load<UnityEngine.Shader>("member:shader");
            var material = new UnityEngine.Material(shader);

            return material;
        }
    }
}
