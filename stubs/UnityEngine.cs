// Stand-in for the Unity engine: the members that the game's scripts call, and the least that the example
// host needs to play Unity's part (a scene's objects, Awake, Start, FixedUpdate, Update, Destroy, OnDestroy, scene loading).
// No renderer, no physics, no window.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class Object
    {
        public string name;
        internal bool destroyed;

        // As in Unity, a destroyed object compares equal to null and is false in a condition.
        static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object obj) => !IsNull(obj);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Instantiate(original);
            // The rotation is ignored, unlike Unity, which applies it to the copy.
            copy.transform.position = position;
            return copy;
        }

        // Copies the object with its children and components into the scene, points the copy's references to the
        // original's parts at the copy's own, and runs Awake on the copy.
        public static GameObject Instantiate(GameObject original)
        {
            var copies = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, copies);
            copy.name = original.name + "(Clone)";
            foreach (Object obj in copies.Values)
            {
                for (Type type = obj.GetType(); type != typeof(object); type = type.BaseType)
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(obj) is Object reference && copies.TryGetValue(reference, out Object replacement))
                            field.SetValue(obj, replacement);
                if (obj is Transform transform) transform.children = transform.children.ConvertAll(child => (Transform)copies[child]);
                if (obj is GameObject gameObject) Engine.objects.Add(gameObject);
            }
            foreach (MonoBehaviour behaviour in copies.Values.OfType<MonoBehaviour>().ToList()) Engine.Call(behaviour, "Awake");
            return copy;
        }

        static GameObject Copy(GameObject original, Dictionary<Object, Object> copies)
        {
            var copy = (GameObject)original.MemberwiseClone();
            copies[original] = copy;
            copy.components = original.components.ConvertAll(component => (Component)(copies[component] = (Component)component.MemberwiseClone()));
            foreach (Transform child in original.transform) Copy(child.gameObject, copies);
            return copy;
        }

        // Takes effect at the end of the frame, as in Unity.
        public static void Destroy(Object obj) => Engine.destroyed.Add((GameObject)obj);

        /// <summary>
        /// Includes components on inactive objects, unlike Unity, whose FindFirstObjectByType skips
        /// them by default.
        /// </summary>
        public static T FindFirstObjectByType<T>() where T : Object => Engine.objects.SelectMany(g => g.components).OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject?.transform;
        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
    }

    public class GameObject : Object
    {
        public string tag = "Untagged";
        public Transform transform;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            // Every object gets a RectTransform here; in Unity a plain GameObject gets a
            // Transform.
            transform = AddComponent<RectTransform>();
        }

        /// <summary>
        /// Only sets the flag, unlike Unity, which also calls OnEnable or OnDisable on the object's
        /// scripts.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T[] GetComponents<T>() where T : Component => components.OfType<T>().ToArray();

        public T GetComponentInChildren<T>() where T : Component =>
            GetComponent<T>() ?? transform.children.Select(child => child.gameObject.GetComponentInChildren<T>()).FirstOrDefault(found => found != null);

        public static GameObject[] FindGameObjectsWithTag(string tag) => Engine.objects.Where(g => g.tag == tag && g.activeInHierarchy).ToArray();
    }

    public class Transform : Component, IEnumerable
    {
        public Vector3 position;
        public Vector3 localPosition;
        public Transform parent;
        internal List<Transform> children = new List<Transform>();

        /// <summary>
        /// worldPositionStays is ignored, and position and localPosition stay as they were; Unity
        /// recomputes one of them against the new parent.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public Vector3 normalized => x == 0 && y == 0 && z == 0 ? this : this * (1 / (float)Math.Sqrt(x * x + y * y + z * z));
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    // Kept in memory for the run.
    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> prefs = new Dictionary<string, object>();
        public static string GetString(string key) => prefs.TryGetValue(key, out object value) ? (string)value : "";
        public static void SetString(string key, string value) => prefs[key] = value;
        public static int GetInt(string key) => prefs.TryGetValue(key, out object value) ? (int)value : 0;
        public static void SetInt(string key, int value) => prefs[key] = value;
        public static void Save() { }
        public static void DeleteAll() => prefs.Clear();
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Newtonsoft also writes public properties, which Unity's JsonUtility leaves out.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint = false) => JsonConvert.SerializeObject(obj, prettyPrint ? Formatting.Indented : Formatting.None);
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }

    public static class Application
    {
        // StreamingAssets beside the program, as in a Unity build; tests point it at a copy.
        public static string streamingAssetsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StreamingAssets");

        // Tells the host to stop.
        public static event Action quitting;
        public static void Quit() => quitting?.Invoke();
    }

    public static class Resources
    {
        public static readonly Dictionary<string, GameObject> assets = new Dictionary<string, GameObject>();
        /// <summary>
        /// A path with no asset throws KeyNotFoundException here, whereas Unity's Resources.Load
        /// returns null.
        /// </summary>
        public static T Load<T>(string path) where T : Object => assets[path] as T;
    }

    public enum KeyCode { A, D, S, W, Return, Tab, Escape, F3, F4 }

    public static class Input
    {
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        static readonly Dictionary<KeyCode, int> held = new Dictionary<KeyCode, int>();

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.TryGetValue(key, out int frames) && frames > 0;

        // The host presses a key: down in the next frame, held for that many frames.
        public static void Press(KeyCode key, int frames)
        {
            down.Add(key);
            held[key] = frames;
        }

        internal static void EndFrame()
        {
            down.Clear();
            foreach (KeyCode key in held.Keys.ToList()) held[key]--;
        }
    }

    public static class Time
    {
        /// <summary>
        /// Fixed at 0.02 s, unlike Unity, where it is the measured time of the last frame.
        /// </summary>
        public static float deltaTime => 0.02f;
    }

    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    public class SerializeField : Attribute { }

    // The engine's part that the host drives: the loaded scene's objects, its frames and scene loading.
    public static class Engine
    {
        public static readonly List<GameObject> objects = new List<GameObject>();
        public static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static readonly List<GameObject> destroyed = new List<GameObject>();
        internal static string nextScene;

        // Destroys the scene's objects (OnDestroy), builds the named scene and runs Awake on its scripts.
        public static void LoadScene(string name)
        {
            foreach (GameObject obj in objects.ToList()) Kill(obj);
            scenes[name]();
            foreach (MonoBehaviour behaviour in Behaviours()) Call(behaviour, "Awake");
        }

        // One frame: Start for new scripts (and for those that they make), then FixedUpdate and Update; Destroy and scene loading at its end.
        public static void Frame()
        {
            for (List<MonoBehaviour> fresh; (fresh = Behaviours().FindAll(b => !b.started)).Count > 0;)
                foreach (MonoBehaviour behaviour in fresh)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            // FixedUpdate runs exactly once a frame, unlike Unity, which runs it as many times as
            // the fixed timestep fits into the frame, possibly none.
            foreach (MonoBehaviour behaviour in Behaviours()) Call(behaviour, "FixedUpdate");
            foreach (MonoBehaviour behaviour in Behaviours()) Call(behaviour, "Update");
            Input.EndFrame();
            destroyed.ForEach(Kill);
            destroyed.Clear();
            if (nextScene != null)
            {
                string name = nextScene;
                nextScene = null;
                LoadScene(name);
            }
        }

        // Calls a script's method without parameters; an exception is printed and the game goes on, as in Unity.
        public static void Call(MonoBehaviour behaviour, string method)
        {
            try
            {
                behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }

        static List<MonoBehaviour> Behaviours() => objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList();

        static void Kill(GameObject obj)
        {
            foreach (MonoBehaviour behaviour in obj.GetComponents<MonoBehaviour>()) Call(behaviour, "OnDestroy");
            obj.destroyed = true;
            obj.components.ForEach(component => component.destroyed = true);
            foreach (Transform child in obj.transform) Kill(child.gameObject);
            obj.transform.SetParent(null, false);
            objects.Remove(obj);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        // Loads at the end of the frame, as in Unity.
        public static void LoadScene(string sceneName) => Engine.nextScene = sceneName;
    }
}

namespace UnityEngine.UI
{
    public class Button : Component
    {
        public bool interactable = true;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : Component
    {
        /// <summary>
        /// A fixed instance with no GameObject; in Unity, current is the scene's active
        /// EventSystem.
        /// </summary>
        public static EventSystem current = new EventSystem();
        public GameObject currentSelectedGameObject;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.Component
    {
        public string text = "";
    }

    public class TMP_InputField : UnityEngine.Component
    {
        public string text = "";
        /// <summary>
        /// Does nothing here; in Unity it selects the field for typing.
        /// </summary>
        public void ActivateInputField() { }
    }
}
