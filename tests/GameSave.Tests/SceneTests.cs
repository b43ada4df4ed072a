/*
 * Tests saving and loading a whole scene through Scene, and the quick save and load keys of
 * SceneLoadSaveComponent. xUnit makes a new instance for each test, so the constructor registers
 * and loads the Arena level afresh every time. Loading is deferred. Right after the call,
 * Scene.IsLoading is true and the level has just been rebuilt with its starting values. After one
 * Program.Frame, the saved objects have replaced the level's own.
 */
using System;
using System.IO;
using System.Linq;
using SaveIt;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace GameSave.Tests
{
    public class SceneTests
    {
        public SceneTests()
        {
            // The level holds a SaveItComponent, a Player with a Saveable, Stats of 100 and a
            // Sword child, and a Controls object with the quick save component.
            Application.RegisterLevel("Arena", () =>
            {
                new GameObject("[SaveIt]").AddComponent<SaveItComponent>();
                var player = new GameObject("Player");
                player.AddComponent<Saveable>();
                player.AddComponent<Stats>().Health = 100;
                new GameObject("Sword").transform.parent = player.transform;
                new GameObject("Controls").AddComponent<SceneLoadSaveComponent>();
            });
            Application.LoadLevel("Arena");
        }

        /// <summary>
        /// The player is looked up by name on each access because loading replaces the object.
        /// </summary>
        static Stats Player
        {
            get { return GameObject.Find("Player").GetComponent<Stats>(); }
        }

        static void AssertRestoredAfterOneUpdate(Action load)
        {
            // Health is set to 1 so that reading 100 right after the load call shows the level was
            // rebuilt, while 42 appears only after the frame applies the saved data.
            Player.Health = 1;
            load();
            Assert.True(Scene.IsLoading);
            Assert.Equal(100, Player.Health);

            Program.Frame();

            Assert.False(Scene.IsLoading);
            // A single Stats left after loading means the level's own player was not kept
            // alongside the saved one.
            Assert.Single(Object.FindObjectsOfType(typeof(Stats)));
            Assert.Equal(42, Player.Health);
            Assert.Equal("Sword", Player.transform.GetChild(0).name);
        }

        [Fact]
        public void SceneFromFileReplacesTheLevelsObjects()
        {
            // A random name keeps test runs from sharing a save file.
            string path = "scene" + Guid.NewGuid().ToString("N");
            Player.Health = 42;
            Scene.SaveToFile(path);

            AssertRestoredAfterOneUpdate(() => Scene.LoadFromFile(path));
        }

        [Fact]
        public void SceneFromStreamReplacesTheLevelsObjects()
        {
            var stream = new MemoryStream();
            Player.Health = 42;
            Scene.SaveToStream(stream);
            stream.Position = 0;

            AssertRestoredAfterOneUpdate(() => Scene.LoadFromStream(stream));
        }

        [Fact]
        public void QuickSaveAndQuickLoadKeys()
        {
            var quick = Object.FindObjectsOfType(typeof(SceneLoadSaveComponent)).Cast<SceneLoadSaveComponent>().Single();
            quick.QuickSaveName = "quick" + Guid.NewGuid().ToString("N");
            string file = quick.QuickSaveName + ".saveIt";
            quick.EnableQuickLoadAndSave = false;
            // With quick save off, holding F6 for a frame must not write a file.
            Program.Frame(KeyCode.F6);
            Assert.False(System.IO.File.Exists(file));

            quick.EnableQuickLoadAndSave = true;
            Player.Health = 42;
            Input.PressKey(KeyCode.F6);
            // Sending OnGUI directly while F6 is held writes the file at once.
            quick.gameObject.SendMessage("OnGUI");
            Assert.True(System.IO.File.Exists(file));
            System.IO.File.Delete(file);
            // F6 is still held, so a second OnGUI call and a frame write nothing more, and F9 with
            // no file starts no load.
            quick.gameObject.SendMessage("OnGUI");
            Program.Frame();
            Assert.False(System.IO.File.Exists(file));
            Program.Frame(KeyCode.F9);
            Assert.False(Scene.IsLoading);

            // F6 is released for a frame so that the next tap counts as a new press and saves
            // again. Pressing F9 then loads that file.
            Input.ReleaseKey(KeyCode.F6);
            Program.Frame();
            Program.Tap(KeyCode.F6);
            Assert.True(System.IO.File.Exists(file));
            AssertRestoredAfterOneUpdate(() => Program.Frame(KeyCode.F9));
        }
    }
}
