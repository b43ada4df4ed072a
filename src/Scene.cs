using System;
using System.Linq;
using UnityEngine;
using System.IO;
using SaveIt.TableSerializer;

namespace SaveIt
{
    public class Scene
    {
        #region private stuff

        /// <summary>
        /// True from the start of Load until OnLevelLoaded has restored the saved objects; Load
        /// sets it and OnLevelLoaded clears it.
        /// </summary>
        public static bool IsLoading { get; protected set; }

        [SerializeField]
        private GameObject[] gameObjects;

        public static void LoadFromFile(string path)
        {
            // Each Load overload only picks the storage backend and hands over to
            // Load(LoadContext), which switches levels before the objects are restored.
            Load(new LoadContext(new TableSerializer.File(path)));
        }

        public static void LoadFromPlayerPrefs(string name)
        {
            Load(new LoadContext(new TableSerializer.PlayerPrefs(name)));
        }

        public static void LoadFromWeb(string url)
        {
            Load(new LoadContext(new Web(url)));
        }

        public static void LoadFromWeb(WWW www)
        {
            Load(new LoadContext(new Web(www)));
        }

        public static void LoadFromStream(MemoryStream stream)
        {
            Load(new LoadContext(new Memory(stream)));
        }

        public static void SaveToFile(string path)
        {
            // Flush comes after Save so that both the level name and the scene table are in the
            // context before anything is written out.
            var context = new SaveContext(new TableSerializer.File(path));
            Save(context);
            context.Flush();
        }

        public static void SaveToPlayerPrefs(string name)
        {
            var context = new SaveContext(new TableSerializer.PlayerPrefs(name));
            Save(context);
            context.Flush();
        }

        public static void SaveToWeb(string url)
        {
            var context = new SaveContext(new Web(url));
            Save(context);
            context.Flush();
        }

        public static void SaveToWeb(WWW www)
        {
            var context = new SaveContext(new Web(www));
            Save(context);
            context.Flush();
        }

        public static void SaveToStream(MemoryStream stream)
        {
            var context = new SaveContext(new Memory(stream));
            Save(context);
            context.Flush();
        }

        /// <summary>
        /// The level name is stored first because Load reads it to choose which level to open
        /// before it restores the scene table.
        /// </summary>
        public static void Save(SaveContext context)
        {
            // Only the level name is saved here and no other scene settings; the marked objects
            // are gathered by the instance Save(context, ref bool).
            var scene = new Scene();

            context.Save(Application.loadedLevelName, "[LoadedLevelName]");
            context.Save(scene, "[Scene]");
        }


        // Load the entire scene.
        public static void Load(LoadContext context)
        {
            IsLoading = true;

            // The "[SaveIt]" object carries the resource library and the level-loaded callback, so
            // both load steps need it.
            GameObject saveItGameObject = GameObject.Find("[SaveIt]");

            // Make sure that an instance of the SaveIt component is available to receive the update event from the successfully loaded loaded.
            if (saveItGameObject == null)
            {
                saveItGameObject = new GameObject("[SaveIt]");
            }

            SaveItComponent saveItComponent = saveItGameObject.GetComponent<SaveItComponent>();

            if(saveItComponent == null)
            {
                saveItComponent = saveItGameObject.AddComponent<SaveItComponent>();
            }

            // Rename the old state, so that queries (FindWithTag(...) etc.) will return the newly created objects instead, if to be loaded
            //  This way, MonoBehaviour.Start(...) etc. can query the new state correctly, even though the old state might not have been destroyed yet.
            saveItGameObject.name = saveItGameObject.name + " (old)";

            // The callback keeps the context so the second half of the load can restore the scene
            // once the new level is ready.
            saveItComponent.UpdateCompletedLevelLoaded += () => OnLevelLoaded(context, saveItGameObject);

            // Do not destroy the SaveIt game object to ensure the event will be received even if the previous level is destroyed right now.
            GameObject.DontDestroyOnLoad(saveItGameObject);

            // Load new scene data.
            string loadedLevelName = context.Load<string>("[LoadedLevelName]");

            // The level switch does not finish within this call; SaveItComponent.Update runs the
            // callback once Application.isLoadingLevel is false.
            Application.LoadLevel(loadedLevelName);
        }

        // Second part of the scene loading. Now that the scene has been loaded.
        protected static void OnLevelLoaded(LoadContext context, GameObject oldSaveItGo)
        {
            // Destroy the [SaveIt (old)] game object.
            GameObject.DestroyImmediate(oldSaveItGo);

            // Now that the old state is destroyed and the new level has been loaded, create the previously saved serializable objects.
            context.Load<Scene>("[Scene]");
            // If loading the scene throws, IsLoading stays true.
            IsLoading = false;
        }

        /// <summary>
        /// Climbs the parents until it finds a Saveable. A Saveable on the object itself always
        /// counts; one on an ancestor counts only if its SaveChildren is set.
        /// </summary>
        private bool HasSaveable(GameObject go, GameObject current)
        {
            var saveable = current.GetComponent<Saveable>();
            if (saveable)
            {
                // A Saveable with SaveChildren off still makes its own object count, but stops the
                // climb for its children, so they are left out.
                if (go != current && !saveable.SaveChildren)
                    return false;
                else
                    return true;
            }
            else
            {
                // We can't serialize an object if it doesn't have one parent with the saveable component
                if (!current.transform.parent)
                    return false;

                return HasSaveable(go, current.transform.parent.gameObject);
            }
        }

        private bool HasSaveable(GameObject go)
        {
            return HasSaveable(go, go);
        }

        /// <summary>
        /// Fills gameObjects, so these objects end up in the saved table. "[SaveIt]" is left out
        /// because it holds the resource library rather than level content.
        /// </summary>
        private void Save(SaveContext context, ref bool allowAutoSerialization)
        {
            // Assumes "[SaveIt]" and its SaveItComponent already exist; if either is missing, this
            // throws a NullReferenceException.
            GameObject saveItGo = GameObject.Find("[SaveIt]");
            var saveItComponent = saveItGo.GetComponent<SaveItComponent>();

            //prepare the resource library entries so we can reference saved resources
            context.ResourceEntries = saveItComponent.ResourceEntries;

            gameObjects = GameObject.FindObjectsOfType(typeof(GameObject)).Select(obj => (GameObject)obj).Where(go => go != saveItGo && HasSaveable(go)).ToArray();
        }

        /// <summary>
        /// Destroys the saveable objects the new level already holds, so that the loaded copies
        /// replace them rather than sit beside them.
        /// </summary>
        private void Load(LoadContext context, ref bool allowAutoSerialization)
        {
            GameObject saveItGo = GameObject.Find("[SaveIt]");
            var saveItComponent = saveItGo.GetComponent<SaveItComponent>();

            //destroy all game objects of the scene that can be serialized
            var gameObjects = GameObject.FindObjectsOfType(typeof(GameObject)).Select(obj => (GameObject)obj).Where(go => saveItGo != go && HasSaveable(go)).ToArray();
            foreach (var go in gameObjects)
            {
                // Destroying a parent also destroys its children, which come later in the same
                // array, so these dead references are skipped.
                if (go)
                {
                    GameObject.DestroyImmediate(go);
                }
            }
            //prepare the resource library entries so we can reference saved resources
            context.ResourceEntries = saveItComponent.ResourceEntries;
        }
        #endregion
    }
}
