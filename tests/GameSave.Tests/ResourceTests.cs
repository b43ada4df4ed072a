/*
 * Checks how engine objects — shaders, textures, materials, meshes and built-in components — come
 * through a save and load. An asset listed in a ResourceEntry array comes back as the very same
 * instance. Other assets are rebuilt from the stored data, except a shader, which is refused.
 * Single values go through ValueTests.RoundTrip, and components go through LoadedComponent.
 */
using System.IO;
using System.Linq;
using SaveIt;
using UnityEngine;
using Xunit;

namespace GameSave.Tests
{
    public class ResourceTests
    {
        /// <summary>
        /// TypeName is the runtime type's full name, so the entry describes the concrete class of
        /// the resource.
        /// </summary>
        static ResourceEntry Entry(Object resource, string name)
        {
            return new ResourceEntry { Name = name, TypeName = resource.GetType().FullName, Resource = resource };
        }

        /// <summary>
        /// The component is saved under "component" without resource entries and loaded onto a new
        /// GameObject named "target", so the result is a separate component on another object.
        /// </summary>
        static T LoadedComponent<T>(T component) where T : Component
        {
            var stream = new MemoryStream();
            var save = SaveContext.ToStream(stream);
            save.Save(component, "component");
            save.Flush();
            stream.Position = 0;
            return LoadContext.FromStream(stream).LoadComponent<T>("component", new GameObject("target"));
        }

        [Fact]
        public void MaterialComesBackWithItsShaderColorAndTexture()
        {
            var shader = new Shader("Diffuse", "_Color", "_MainTex");
            var texture = new Texture2D(4, 2, TextureFormat.RGBA32, true);
            // Each pixel is set to (index, level, 0.5, 1). Pixel 3 of level 1, for example,
            // becomes (3,1,0.5,1), so a mix-up of levels or pixel order fails the comparison
            // below.
            for (int level = 0; level < texture.mipmapCount; ++level)
            {
                texture.SetPixels(texture.GetPixels(level).Select((c, i) => new Color(i, level, 0.5f, 1)).ToArray(), level);
            }
            var material = new Material(shader) { color = new Color(1, 0, 0, 1), mainTexture = texture };

            // Only the shader is listed, so it must resolve to the same instance while the
            // material and texture are rebuilt.
            var loaded = ValueTests.RoundTrip(material, new[] { Entry(shader, "Diffuse") });

            Assert.NotSame(material, loaded);
            Assert.Same(shader, loaded.shader);
            Assert.Equal(new Color(1, 0, 0, 1), loaded.color);
            var loadedTexture = (Texture2D)loaded.mainTexture;
            // A 4x2 texture with mipmaps has three levels: 4x2, 2x1 and 1x1.
            Assert.Equal(3, loadedTexture.mipmapCount);
            for (int level = 0; level < texture.mipmapCount; ++level)
            {
                Assert.Equal(texture.GetPixels(level), loadedTexture.GetPixels(level));
            }
        }

        [Fact]
        public void ShaderOutsideTheResourceEntriesIsRefused()
        {
            // With no resource entries, saving or loading a shader must throw
            // SaveItInvalidOperationException.
            Assert.Throws<SaveItInvalidOperationException>(() => ValueTests.RoundTrip(new Shader("Loose")));
        }

        [Fact]
        public void BuiltInMeshComesBackAsTheSameObject()
        {
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube).GetComponent<MeshFilter>().sharedMesh;
            var entries = new[] { Entry(cube, "$Cube") };

            // The built-in cube mesh is listed as "$Cube", so it comes back as the same object.
            Assert.Same(cube, ValueTests.RoundTrip(cube, entries));
            // By this assert, a separate mesh named "Cube Instance" must also load as the listed
            // cube.
            Assert.Same(cube, ValueTests.RoundTrip(new Mesh { name = "Cube Instance" }, entries));
        }

        [Fact]
        public void EngineComponentsComeBack()
        {
            var source = new GameObject("source");
            source.AddComponent<Camera>().fieldOfView = 35;
            source.AddComponent<AudioSource>().Play();
            var particle = new ParticleSystem.Particle { position = new Vector3(1, 2, 3), remainingLifetime = 4 };
            // Two identical particles are set, so both the count of 2 and each particle's contents
            // are checked after loading.
            source.AddComponent<ParticleSystem>().SetParticles(new[] { particle, particle }, 2);
            var animation = source.AddComponent<Animation>();
            animation.AddClip(new AnimationClip { name = "Run" }, "Run");
            animation["Run"].speed = 2;
            // The state's speed and time are set away from their defaults, so the asserts below
            // show that clip state is stored, not just the clip.
            animation["Run"].time = 0.5f;

            Assert.Equal(35, LoadedComponent(source.GetComponent<Camera>()).fieldOfView);
            Assert.True(LoadedComponent(source.GetComponent<AudioSource>()).isPlaying);
            var particles = new ParticleSystem.Particle[2];
            Assert.Equal(2, LoadedComponent(source.GetComponent<ParticleSystem>()).GetParticles(particles));
            Assert.Equal(new[] { particle, particle }, particles);
            var state = LoadedComponent(animation)["Run"];
            Assert.Equal("Run", state.clip.name);
            Assert.Equal(2, state.speed);
            Assert.Equal(0.5f, state.time);
        }

        [Fact]
        public void SkinnedMeshRendererGetsItsBonesOnceTheyLoad()
        {
            var body = new GameObject("Body");
            var hip = new GameObject("Hip");
            var knee = new GameObject("Knee");
            // The bones are Transforms of other objects in the same save, so they are stored as
            // references.
            body.AddComponent<SkinnedMeshRenderer>().bones = new[] { hip.transform, knee.transform };
            var stream = new MemoryStream();
            var save = SaveContext.ToStream(stream);
            save.Save(new[] { body, hip, knee }, "objects");
            save.Flush();
            // Every object is destroyed, so the body, which comes first in the save, is rebuilt
            // before its bones exist. Its bone references must be filled in once hip and knee
            // load.
            foreach (var go in new[] { body, hip, knee })
            {
                Object.DestroyImmediate(go);
            }
            stream.Position = 0;

            var loaded = LoadContext.FromStream(stream).Load<GameObject[]>("objects");

            // The loaded array keeps save order, so indexes 1 and 2 are hip and knee.
            Assert.Equal(new[] { loaded[1].transform, loaded[2].transform }, loaded[0].GetComponent<SkinnedMeshRenderer>().bones);
        }
    }
}
