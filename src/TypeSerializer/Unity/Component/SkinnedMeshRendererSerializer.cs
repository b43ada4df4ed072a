/*
 * Extends component serialization for SkinnedMeshRenderer by keeping skinNormals and bones out of
 * the automatic member pass and saving the bones explicitly: a count under "[boneCount]", followed
 * by each bone Transform in unnamed slots. Loading reads the count, requests each Transform
 * through a callback, and assigns the bones array only after every callback has fired.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.Component
{
    public class SkinnedMeshRendererSerializer : ComponentSerializer
    {
        public SkinnedMeshRendererSerializer()
        {
            forbiddenAutoSerializeMemberNames.AddRange(new string[] { "skinNormals", "bones" });
        }

        public override bool IsUsable(Type type)
        {
            return type == typeof(SkinnedMeshRenderer);
        }
        public override void Serialize(object what, SaveIt.SaveContext context)
        {
            base.Serialize(what, context);

            SkinnedMeshRenderer smesh = (SkinnedMeshRenderer)what;
            context.Save(smesh.bones.Length, "[boneCount]");

            for (int i = 0; i < smesh.bones.Length; ++i)
            {
                context.Save(smesh.bones[i]);
            }
        }

        public override void Deserialize(Type type, LoadContext context)
        {
            base.Deserialize(type, context);

            SkinnedMeshRenderer instance = (SkinnedMeshRenderer)context.CurrentInstance;

            int boneCount = context.Load<int>("[boneCount]");
            int loadedBones = 0;
            Transform[] bones = new Transform[boneCount];
            for (int i = 0; i < boneCount; ++i)
            {
                // Copies i so each callback writes its own index instead of the shared loop
                // variable's final value.
                int currentIndex = i;
                context.Load<Transform>((transform) => 
                    {
                        bones[currentIndex] = transform;
                        ++loadedBones;

                        // Assigning once at the end avoids handing the renderer a partly filled
                        // array; with a boneCount of 0 no callback runs and bones stays
                        // unassigned.
                        if (loadedBones == boneCount)
                        {
                            instance.bones = bones;
                        }
                    }
                );
            }
        }
    }
}
