// Stand-in for the game engine (namespace UnityEngine), which cannot run here: levels are built by
// builders that the host's part registers (engine scenes are not written), PlayerPrefs keeps its
// strings in memory, Input answers for keys the host's part pressed or released this frame, and WWW
// does a real HTTP GET, or POST when given bytes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class Application
    {
        static readonly Dictionary<string, Action> levels = new Dictionary<string, Action>();

        /// <summary>Settable here so that a host's part can play the web player.</summary>
        public static bool isWebPlayer { get; set; }

        public static bool isLoadingLevel { get; private set; }

        public static string loadedLevelName { get; private set; } = string.Empty;

        /// <summary>Stand-in only: the host's part registers how a level is built.</summary>
        public static void RegisterLevel(string name, Action builder)
        {
            levels[name] = builder;
        }

        public static void LoadLevel(string name)
        {
            Action builder;
            if (!levels.TryGetValue(name, out builder))
            {
                throw new ArgumentException("Level '" + name + "' is not registered.");
            }
            isLoadingLevel = true;
            var doomed = Object.FindObjectsOfType(typeof(GameObject)).Cast<GameObject>()
                .Where(go => go.transform.parent == null && !go.keepOnLoad).ToArray();
            foreach (var go in doomed)
            {
                Object.DestroyImmediate(go);
            }
            loadedLevelName = name;
            builder();
            isLoadingLevel = false;
        }
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public static void SetString(string key, string value)
        {
            values[key] = value;
        }

        public static string GetString(string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : string.Empty;
        }

        public static bool HasKey(string key)
        {
            return values.ContainsKey(key);
        }

        public static void Save()
        {
        }
    }

    public enum KeyCode
    {
        F6,
        F9
    }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> up = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key)
        {
            return down.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return up.Contains(key);
        }

        /// <summary>Stand-in only: the host's part presses a key in this frame.</summary>
        public static void PressKey(KeyCode key)
        {
            down.Add(key);
        }

        /// <summary>Stand-in only: the host's part releases a key in this frame.</summary>
        public static void ReleaseKey(KeyCode key)
        {
            up.Add(key);
        }

        /// <summary>Stand-in only: the host's part ends the frame.</summary>
        public static void EndFrame()
        {
            down.Clear();
            up.Clear();
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    public class WWW
    {
        static readonly HttpClient client = new HttpClient();
        readonly Task<byte[]> request;

        public WWW(string url)
        {
            request = Send(url, null);
        }

        public WWW(string url, byte[] postData)
        {
            request = Send(url, postData);
        }

        public bool isDone
        {
            get { return request.IsCompleted; }
        }

        public byte[] bytes
        {
            get { return request.IsCompleted ? request.Result : new byte[0]; }
        }

        static async Task<byte[]> Send(string url, byte[] postData)
        {
            try
            {
                var response = postData == null
                    ? await client.GetAsync(url).ConfigureAwait(false)
                    : await client.PostAsync(url, new ByteArrayContent(postData)).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Debug.LogError(url + ": " + e.Message);
                return new byte[0];
            }
        }
    }
}
