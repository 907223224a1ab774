// Stand-in for the Unity engine, TextMeshPro and UnityWebRequest: only the members that src/main.cs
// calls, with a plain frame loop (MonoBehaviour.Frame) that the player in player/ drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public enum SleepTimeout { NeverSleep = -1 }

    public static class Screen
    {
        public static SleepTimeout sleepTimeout;
        /// <summary>
        /// This does nothing here, whereas Unity changes the window size and mode.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { }
    }

    public static class Debug
    {
        public static void LogWarning(object message) => Console.Error.WriteLine(message);
    }

    /// <summary>
    /// Values live in playerprefs.json in the working directory and are written only by Save. Unity
    /// uses per-platform storage instead.
    /// </summary>
    public static class PlayerPrefs
    {
        const string path = "playerprefs.json";
        static Dictionary<string, string> prefs;
        static Dictionary<string, string> Prefs => prefs ??= File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new();
        public static int GetInt(string key, int defaultValue) => Prefs.TryGetValue(key, out var value) ? int.Parse(value) : defaultValue;
        public static string GetString(string key) => Prefs.GetValueOrDefault(key, "");
        public static void SetInt(string key, int value) => Prefs[key] = value.ToString();
        public static void SetString(string key, string value) => Prefs[key] = value;
        public static void Save() => File.WriteAllText(path, JsonSerializer.Serialize(Prefs));
    }

    public class Object
    {
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = new GameObject();
            copy.SetActive(original.activeSelf);
            foreach (var component in original.components)
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            copy.transform.children = new List<Transform>();
            copy.transform.parent = parent;
            foreach (var child in original.transform.children) Instantiate(child.gameObject, copy.transform);
            return copy;
        }

        /// <summary>
        /// This only detaches the object from its parent. Unity destroys the object and its
        /// children.
        /// </summary>
        public static void Destroy(GameObject obj) => obj.transform.parent = null;
    }

    public class GameObject : Object
    {
        internal List<Component> components = new();
        public bool activeSelf { get; private set; } = true;
        public Transform transform => GetComponent<Transform>() ?? AddComponent<Transform>();
        public void SetActive(bool value) => activeSelf = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        internal List<Transform> children = new();
        Transform up;
        public Transform GetChild(int index) => children[index];

        public Transform parent
        {
            get => up;
            set { up?.children.Remove(this); up = value; up?.children.Add(this); }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 offsetMin, offsetMax;
    }

    public class MonoBehaviour : Component
    {
        readonly List<IEnumerator> routines = new();
        bool started;
        long fixedTime = Environment.TickCount64;

        /// <summary>
        /// Unity returns a Coroutine here, and this returns nothing. In Frame, a routine whose
        /// Current is an unfinished Task is not advanced.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => routines.Add(routine);

        void Call(string name) =>
            GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);

        public void Frame()
        {
            if (!started) { started = true; Call("Start"); }
            for (; Environment.TickCount64 - fixedTime >= 20; fixedTime += 20) Call("FixedUpdate");
            Call("Update");
            foreach (var routine in routines.ToList())
                if (!(routine.Current is Task task && !task.IsCompleted) && !routine.MoveNext()) routines.Remove(routine);
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : Component { public string text; }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Component { public string text; }
}

namespace UnityEngine.Networking
{
    public class DownloadHandler { public string text; }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { Success, ConnectionError }
        static readonly HttpClient client = new();
        string uri;
        Task<string> answer;

        public static UnityWebRequest Get(string uri) => new() { uri = uri };
        public Task SendWebRequest() => answer = client.GetStringAsync(uri);
        /// <summary>
        /// Any failure here, including an HTTP error status thrown by GetStringAsync, or a request
        /// still in flight, reads as ConnectionError. Unity would report ProtocolError or
        /// InProgress.
        /// </summary>
        public Result result => answer.IsCompletedSuccessfully ? Result.Success : Result.ConnectionError;
        public DownloadHandler downloadHandler => new() { text = answer.Result };
        public void Dispose() { }
    }
}
