// Stand-in for the Unity engine: scene objects, components, coroutines run frame by frame,
// PlayerPrefs kept in memory, Debug.Log. Only the members the game calls; Engine is the host's side.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public override string ToString() => $"({x}, {y}, {z})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class Texture2D
    {
        public string name;
        public int width, height;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public class Sprite
    {
        public Texture2D texture;
        /// <summary>
        /// Rect and pivot are ignored here, while Unity's Sprite.Create uses them for the sprite's
        /// area and pivot.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> prefs = new Dictionary<string, object>();
        public static int GetInt(string key, int defaultValue = 0) { lock (prefs) return prefs.TryGetValue(key, out var v) && v is int i ? i : defaultValue; }
        public static string GetString(string key, string defaultValue = "") { lock (prefs) return prefs.TryGetValue(key, out var v) && v is string s ? s : defaultValue; }
        public static void SetInt(string key, int value) { lock (prefs) prefs[key] = value; }
        public static void SetString(string key, string value) { lock (prefs) prefs[key] = value; }
        public static bool HasKey(string key) { lock (prefs) return prefs.ContainsKey(key); }
        public static void DeleteKey(string key) { lock (prefs) prefs.Remove(key); }
        public static void DeleteAll() { lock (prefs) prefs.Clear(); }
    }

    public class Transform
    {
        public readonly GameObject gameObject;
        public Transform parent { get; private set; }
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Transform(GameObject gameObject) { this.gameObject = gameObject; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform Find(string name) => children.FirstOrDefault(c => c.gameObject.name == name);
        public void SetParent(Transform newParent)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public class GameObject
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public readonly Transform transform;
        public bool activeSelf { get; private set; } = true;
        public GameObject(string name) { this.name = name; transform = new Transform(this); scene.Add(this); }
        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable and deactivates the
        /// children in the hierarchy.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public static GameObject Find(string name) => scene.FirstOrDefault(o => o.activeSelf && o.name == name);
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        /// <summary>
        /// No Awake runs here, unlike Unity, which calls it at once on an active object.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }
    }

    public class Component
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        internal Component CopyTo(GameObject copy)
        {
            var component = (Component)MemberwiseClone();
            component.gameObject = copy;
            copy.components.Add(component);
            return component;
        }
    }

    public class WaitForEndOfFrame { }

    public class Coroutine
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();
        internal readonly IEnumerator routine;
        internal readonly MonoBehaviour owner;
        internal object waitFor;
        internal bool done;
        internal Coroutine(IEnumerator routine, MonoBehaviour owner) { this.routine = routine; this.owner = owner; }

        // Moves the routine on to its next yield; an exception ends it and is logged, as the engine does.
        internal void Step()
        {
            try
            {
                if (routine.MoveNext()) { waitFor = routine.Current; return; }
            }
            catch (Exception e) { Debug.Log(e); }
            done = true;
        }
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine, this);
            Coroutine.running.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        // Copies the object with its own copies of its components; a field that points at one of the
        // original's components points at the copy's.
        public static GameObject Instantiate(GameObject original)
        {
            // Children are not copied here, while Unity's Instantiate copies the whole hierarchy.
            var copy = new GameObject(original.name + "(Clone)");
            copy.SetActive(original.activeSelf);
            var copies = original.components.ToDictionary(c => c, c => c.CopyTo(copy));
            foreach (var component in copy.components)
                foreach (var field in component.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                    if (field.GetValue(component) is Component target && copies.TryGetValue(target, out var own))
                        field.SetValue(component, own);
            return copy;
        }

        public static void Destroy(GameObject obj)
        {
            foreach (var child in obj.transform.children.ToList()) Destroy(child.gameObject);
            obj.transform.SetParent(null);
            // The object leaves the scene at once here; Unity destroys it after the current
            // frame's update.
            GameObject.scene.Remove(obj);
            foreach (var coroutine in Coroutine.running.Where(c => c.owner.gameObject == obj)) coroutine.done = true;
        }
    }

    // The host's side of the engine: only the start and the tests call it.
    public static class Engine
    {
        // Runs one frame: every running routine whose wait is over moves on once. Gives how many still run.
        public static int RunFrame()
        {
            foreach (var coroutine in Coroutine.running.ToList())
                if (!coroutine.done && !(coroutine.waitFor is Coroutine inner && !inner.done))
                    coroutine.Step();
            Coroutine.running.RemoveAll(c => c.done);
            return Coroutine.running.Count;
        }

        // Destroys the scene: every object and routine goes; PlayerPrefs stay.
        public static void Clear()
        {
            foreach (var obj in GameObject.scene.Where(o => o.transform.parent == null).ToList()) MonoBehaviour.Destroy(obj);
            Coroutine.running.Clear();
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : Component
    {
        public Sprite sprite;
    }
}
