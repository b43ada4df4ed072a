/*
 * Stores a Texture2D by content: width, height, format and mip count, then the pixels of each mip
 * level, all in unnamed slots after the base class has run. The texture must be created with these
 * sizes, so CreateInstance reads them back in the same order; the base class calls it only when no
 * saved resource name is present and no instance exists yet.
 */
using System;
using UnityEngine;

namespace SaveIt.TypeSerializer.Unity.UnityObject
{
    public class Texture2DSerializer : UnityObjectSerializer
    {
        public override bool IsUsable(Type type)
        {
            return type == typeof(Texture2D) || type.IsSubclassOf(typeof(Texture2D));
        }

        public override void Serialize(object what, SaveIt.SaveContext context)
        {
            base.Serialize(what, context);

            if (what is Texture2D)
            {
                Texture2D tex = (Texture2D)what;

                // These unnamed saves fill consecutive slots, so their order must match the Load
                // calls in CreateInstance.
                context.Save(tex.width);
                context.Save(tex.height);

                context.Save(tex.format);
                context.Save(tex.mipmapCount);

                // For example, a 256x256 texture with a full mip chain has 9 levels, from 256 down
                // to 1, and each level is saved as one Color array.
                for (int i = 0; i < tex.mipmapCount; ++i)
                {
                    Color[] mipData = tex.GetPixels(i);
                    context.Save(mipData);
                }
            }

        }

        public override void Deserialize(Type type, LoadContext context)
        {
            base.Deserialize(type, context);
        }

        protected override object CreateInstance(LoadContext context, Type type)
        {
            if (type == typeof(Texture2D))
            {
                int width = context.Load<int>();
                int height = context.Load<int>();

                var format = context.Load<TextureFormat>();
                int mipMapCount = context.Load<int>();

                // A mip chain is requested whenever more than one level was saved, and each saved
                // level is then written back with SetPixels.
                Texture2D tex = new Texture2D(width, height, format, mipMapCount > 1);

                for (int i = 0; i < mipMapCount; ++i)
                {
                    Color[] mipData = context.Load<Color[]>();
                    tex.SetPixels(mipData, i);
                }
                // Apply uploads the pixels set above to the GPU.
                tex.Apply();

                return tex;
            }
            else
            {
                // Subclasses of Texture2D pass IsUsable but can't be created here.
                throw new SaveItInvalidDataException("Invalid Texture type.");
            }
            
        }
    }
}
