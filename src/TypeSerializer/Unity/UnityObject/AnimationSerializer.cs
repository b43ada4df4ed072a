/*
 * Saves each animation state of an Animation component, together with its clip, under indexed keys
 * followed by a count. On load it re-adds every clip and restores the saved values into the state
 * the component holds for that clip.
 */
using System;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.UnityObject
{
    /// <summary>
    /// Serializes an UnityEngine.Animation component
    /// </summary>
    public class AnimationSerializer : UnityObjectSerializer
    {
        public override bool IsUsable(Type type)
        {
            return type == typeof(UnityEngine.Animation);
        }
        
        public override void Serialize(object what, SaveContext context)
        {
            var animation = (UnityEngine.Animation)what;

            int counter = 0;
            foreach (AnimationState animationState in animation)
            {
                // A state and its clip share an index, so entry 2 of each belongs to the same
                // animation state.
                context.Save(animationState, "[animationState." + counter + "]");
                context.Save(animationState.clip, "[animationClip." + counter + "]");
                counter++;
            }

            context.Save(counter, "[animationClipCount]");

            base.Serialize(what, context);
        }

        public override void Deserialize(Type type, LoadContext context)
        {
            base.Deserialize(type, context);

            var animation = (UnityEngine.Animation)context.CurrentInstance;
            var animationClipCount = context.Load<int>("[animationClipCount]");

            for (int i = 0; i < animationClipCount; ++i)
            {
                AnimationClip animationClip = context.Load<AnimationClip>("[animationClip." + i + "]");
                // The clip is registered under its own name, and that name is then used to look up
                // the state for it.
                animation.AddClip(animationClip, animationClip.name);

                AnimationState animationState = animation[animationClip.name];
                // Writes the saved values into the existing state instead of creating a new
                // object.
                context.LoadToInstance("[animationState." + i + "]", animationState);
            }
        }
    }
}
