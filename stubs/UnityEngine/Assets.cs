// Stand-in for the game engine (namespace UnityEngine), which cannot run here: the asset types that
// the save/load library's serializers name, with plain working state kept non-public.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static ScriptableObject CreateInstance(Type type)
        {
            return (ScriptableObject)Activator.CreateInstance(type);
        }
    }

    public class Mesh : Object
    {
        static readonly Dictionary<string, Mesh> builtIn = new Dictionary<string, Mesh>();

        internal static Mesh BuiltIn(string name)
        {
            Mesh mesh;
            if (!builtIn.TryGetValue(name, out mesh))
            {
                mesh = builtIn[name] = new Mesh { name = name };
            }
            return mesh;
        }
    }

    public class AnimationClip : Object
    {
    }

    public class Shader : Object
    {
        readonly string[] properties;

        /// <summary>Stand-in only: the host makes its shaders with the property names they have.</summary>
        public Shader(string name, params string[] propertyNames)
        {
            this.name = name;
            properties = propertyNames;
        }

        internal bool Has(string propertyName)
        {
            return properties.Contains(propertyName);
        }
    }

    public class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
        /// <summary>
        /// These four are plain stored values here, kept whatever the shader has. Unity reads and
        /// writes them through the shader's properties and reports an error when the shader lacks
        /// the one asked for.
        /// </summary>
        public Color color { get; set; }
        public Texture mainTexture { get; set; }
        public Vector2 mainTextureOffset { get; set; }
        public Vector2 mainTextureScale { get; set; } = new Vector2(1, 1);

        public bool HasProperty(string propertyName)
        {
            return shader != null && shader.Has(propertyName);
        }
    }

    public enum TextureFormat
    {
        RGBA32
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        readonly Color[][] levels;

        public Texture2D(int width, int height, TextureFormat format, bool mipmap)
        {
            this.width = width;
            this.height = height;
            this.format = format;
            int count = mipmap ? 1 + (int)Math.Floor(Math.Log(Math.Max(width, height), 2)) : 1;
            levels = new Color[count][];
            for (int i = 0; i < count; ++i)
            {
                levels[i] = new Color[Math.Max(1, width >> i) * Math.Max(1, height >> i)];
            }
        }

        public int width { get; }
        public int height { get; }
        public TextureFormat format { get; }

        public int mipmapCount
        {
            get { return levels.Length; }
        }

        public Color[] GetPixels(int miplevel)
        {
            return (Color[])levels[miplevel].Clone();
        }

        public void SetPixels(Color[] colors, int miplevel)
        {
            if (colors.Length != levels[miplevel].Length)
            {
                throw new ArgumentException("Wrong number of pixels for mip level " + miplevel + ".");
            }
            levels[miplevel] = (Color[])colors.Clone();
        }

        public void Apply()
        {
            // The engine uploads the pixels to the graphics card here; the stand-in has none.
        }
    }
}
