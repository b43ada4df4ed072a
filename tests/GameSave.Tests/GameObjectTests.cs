/*
 * Checks that GameObjects written by SaveContext and read back by LoadContext keep their names,
 * local transforms, components, script values and parent links. Each test builds objects with Make
 * and sends them through SaveThenLoad, which stores them under "objects" and runs a step between
 * the flush and the load. That step either destroys the originals, so the loader must create new
 * objects (cloning the prefab a Saveable names), or alters them, to show that an object still in
 * the scene is filled in place. Objects are found after loading by UniqueIdentifier ids taken
 * before saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SaveIt;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GameSave.Tests
{
    public class GameObjectTests
    {
        /// <summary>
        /// The same entries array goes to both contexts, so a resource stored by name on save
        /// resolves to the same object on load. beforeLoad runs after Flush, so it changes only the
        /// scene and never the stored data.
        /// </summary>
        static LoadContext SaveThenLoad(GameObject[] objects, ResourceEntry[] entries = null, Action beforeLoad = null)
        {
            var stream = new MemoryStream();
            var save = SaveContext.ToStream(stream, entries);
            save.Save(objects, "objects");
            save.Flush();
            if (beforeLoad != null)
            {
                beforeLoad();
            }
            // Writing left the position at the end of the data, so the stream is rewound before
            // LoadContext reads it.
            stream.Position = 0;
            return LoadContext.FromStream(stream, entries);
        }

        /// <summary>
        /// Make gives each object a rotation and scale that differ from the defaults, plus a Stats
        /// health, so a round trip that drops or resets any of them fails an assert.
        /// </summary>
        static GameObject Make(string name, Vector3 position, int health)
        {
            var go = new GameObject(name);
            go.transform.localPosition = position;
            go.transform.localRotation = new Quaternion(0, 1, 0, 0);
            go.transform.localScale = new Vector3(2, 2, 2);
            go.AddComponent<Stats>().Health = health;
            return go;
        }

        [Fact]
        public void HierarchyComesBackAfterTheOriginalsAreDestroyed()
        {
            var parent = Make("Parent", new Vector3(1, 2, 3), 10);
            parent.AddComponent<Saveable>();
            var child = Make("Child", new Vector3(4, 5, 6), 20);
            child.transform.parent = parent.transform;
            child.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Hull" };
            // The ids are taken once, before the loop, and looked up after each load, so they must
            // carry over to recreated objects.
            string parentId = UniqueIdentifier.GetUniqueId(parent), childId = UniqueIdentifier.GetUniqueId(child);

            // The first pass saves parent before child and the second saves child before parent,
            // so the rebuilt hierarchy must not depend on save order.
            foreach (bool childFirst in new[] { false, true })
            {
                // Destroying the parent also destroys its child in Unity, so both objects must be
                // rebuilt from the saved data.
                var load = SaveThenLoad(childFirst ? new[] { child, parent } : new[] { parent, child }, null, () => Object.DestroyImmediate(parent));
                var loaded = load.Load<GameObject[]>("objects");
                var newParent = UniqueIdentifier.FindGameObjectWithUniqueId(parentId);
                var newChild = UniqueIdentifier.FindGameObjectWithUniqueId(childId);

                Assert.Equal("Parent", newParent.name);
                Assert.Equal("Child", newChild.name);
                Assert.Same(newParent.transform, newChild.transform.parent);
                // The child is saved both as a list entry and as a child of the parent, and a
                // count of 1 shows it is not rebuilt twice.
                Assert.Equal(1, newParent.transform.childCount);
                Assert.Equal(new Vector3(4, 5, 6), newChild.transform.localPosition);
                Assert.Equal(new Quaternion(0, 1, 0, 0), newChild.transform.localRotation);
                Assert.Equal(new Vector3(2, 2, 2), newParent.transform.localScale);
                Assert.Equal(10, newParent.GetComponent<Stats>().Health);
                Assert.Equal(20, newChild.GetComponent<Stats>().Health);
                Assert.NotNull(newParent.GetComponent<Saveable>());
                Assert.Equal("Hull", newChild.GetComponent<MeshFilter>().sharedMesh.name);
                // The second pass saves and destroys the objects loaded in the first pass, because
                // the originals no longer exist.
                parent = newParent;
                child = newChild;
            }
        }

        [Fact]
        public void PrefabIsClonedAndTrimmedToTheSave()
        {
            var prefab = new GameObject("Crate");
            new GameObject("Lid").transform.parent = prefab.transform;
            prefab.AddComponent<Camera>();
            prefab.AddComponent<Stats>();
            // The prefab is listed under "Crate", so the Saveable.Prefab reference can be written
            // by name and resolved on load.
            var entries = new[] { new ResourceEntry { Name = "Crate", TypeName = typeof(GameObject).FullName, Resource = prefab } };
            var crate = Make("MyCrate", new Vector3(1, 1, 1), 3);
            crate.AddComponent<Saveable>().Prefab = prefab;

            var loaded = SaveThenLoad(new[] { crate }, entries, () => Object.DestroyImmediate(crate)).Load<GameObject[]>("objects")[0];

            Assert.NotSame(prefab, loaded);
            Assert.Equal("MyCrate", loaded.name);
            Assert.Equal(0, loaded.transform.childCount);
            Assert.Null(loaded.GetComponent<Camera>());
            Assert.Equal(3, loaded.GetComponent<Stats>().Health);
            Assert.Equal(1, prefab.transform.childCount);
            Assert.NotNull(prefab.GetComponent<Camera>());
        }

        [Fact]
        public void ObjectInTheSceneIsFilledInPlaceKeepingWhatItsSaveableIgnores()
        {
            var go = Make("InPlace", new Vector3(1, 2, 3), 5);
            go.AddComponent<Camera>().fieldOfView = 30;
            var saveable = go.AddComponent<Saveable>();
            // The Camera is ignored, so the field of view of 45, set after saving, must survive
            // the load.
            saveable.ComponentsToIgnore.Add(typeof(Camera));
            new GameObject("Wheel").transform.parent = go.transform;
            new GameObject("Wheel").transform.parent = go.transform;
            // Only localPosition is ignored on the Transform, so the position set after saving
            // stays at (7,8,9) while the scale returns to the saved (2,2,2).
            saveable.MembersToIgnore.Add(new KeyValuePair<Type, List<string>>(typeof(Transform), new List<string> { "localPosition" }));

            // The object is left alive and only changed, so loading must fill it in place rather
            // than make a second one.
            var load = SaveThenLoad(new[] { go }, null, () =>
            {
                go.transform.localPosition = new Vector3(7, 8, 9);
                go.transform.localScale = new Vector3(5, 5, 5);
                go.GetComponent<Camera>().fieldOfView = 45;
                go.GetComponent<Stats>().Health = 0;
            });
            var loaded = load.Load<GameObject[]>("objects")[0];

            Assert.Same(go, loaded);
            // Exactly one "InPlace" object means no duplicate was created.
            Assert.Single(Object.FindObjectsOfType(typeof(GameObject)).Cast<GameObject>(), o => o.name == "InPlace");
            Assert.Equal(new Vector3(7, 8, 9), go.transform.localPosition);
            Assert.Equal(new Vector3(2, 2, 2), go.transform.localScale);
            Assert.Equal(45, go.GetComponent<Camera>().fieldOfView);
            Assert.Equal(5, go.GetComponent<Stats>().Health);
            // The two Wheel children existed before saving and are still two after loading, so
            // children are neither dropped nor doubled.
            Assert.Equal(2, go.transform.childCount);
        }

        [Fact]
        public void FreshObjectReadsItsSaveableBeforeWhatItLeavesOut()
        {
            var go = Make("Fresh", new Vector3(1, 2, 3), 5);
            var saveable = go.AddComponent<Saveable>();
            saveable.SaveChildren = false;
            saveable.Prefab = new GameObject("Unlisted");
            saveable.MembersToIgnore.Add(new KeyValuePair<Type, List<string>>(typeof(Transform), new List<string> { "localPosition" }));

            // The original is destroyed, so the loader creates a fresh object. It must read that
            // object's saved Saveable first and then apply the Saveable's rules to the rest of the
            // data.
            var loaded = SaveThenLoad(new[] { go }, null, () => Object.DestroyImmediate(go)).Load<GameObject[]>("objects")[0];

            Assert.NotSame(go, loaded);
            Assert.False(loaded.GetComponent<Saveable>().SaveChildren);
            Assert.Equal("Unlisted", loaded.GetComponent<Saveable>().Prefab.name);
            Assert.Equal(new List<string> { "localPosition" }, loaded.GetComponent<Saveable>().MembersToIgnore.Single(pair => pair.Key == typeof(Transform)).Value);
            // localPosition is ignored, so it comes back at the default zero instead of (1,2,3),
            // while the scale (2,2,2) is restored.
            Assert.Equal(new Vector3(0, 0, 0), loaded.transform.localPosition);
            Assert.Equal(new Vector3(2, 2, 2), loaded.transform.localScale);
            Assert.Equal(5, loaded.GetComponent<Stats>().Health);
        }
    }
}
