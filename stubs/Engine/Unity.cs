// Stand-in for the Unity engine (UnityEngine, UnityEngine.EventSystems) and TextMeshPro: only the
// members that src/Main.cs calls, and what the host and the tests need to drive them. Nothing is
// drawn: objects live in a list, positions are pixels on a 1920x1080 screen, and GUILayout records
// its controls and takes their input by number.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public override string ToString() => "(" + x + ", " + y + ")";
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public class Object
    {
        public static T Instantiate<T>(T original) where T : Object
        {
            GameObject copy = (original as GameObject).Copy();
            GameObject.live.Add(copy);
            return copy as T;
        }

        public static void Destroy(Object obj) => GameObject.live.Remove(obj as GameObject);

        // There are no scenes to load, so every object already stays.
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        /// <summary>The instantiated objects that are not destroyed, in the order they were made.</summary>
        public static readonly List<GameObject> live = new List<GameObject>();
        /// <summary>The live objects that are shown, the canvas drawn on top first.</summary>
        public static IEnumerable<GameObject> shown => live.Where(g => g.activeSelf).OrderByDescending(g => g.GetComponent<Canvas>()?.sortingOrder);
        readonly List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public Transform transform => (Transform)components[0];

        public GameObject(Transform transform = null) => Add(transform ?? new Transform());

        public void SetActive(bool value) => activeSelf = value;
        public T AddComponent<T>() where T : Component, new() => (T)Add(new T());
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        Component Add(Component component)
        {
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        internal GameObject Copy()
        {
            GameObject copy = new GameObject((Transform)transform.Clone()) { activeSelf = activeSelf };
            foreach (Component component in components.Skip(1))
                copy.Add(component.Clone());
            foreach (Transform child in transform.children)
                copy.transform.children.Add(child.gameObject.Copy().transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        internal virtual Component Clone() => (Component)MemberwiseClone();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public class Canvas : Behaviour
    {
        public int sortingOrder { get; set; }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Vector2 position { get; set; }
        public Transform GetChild(int index) => children[index];

        internal override Component Clone()
        {
            Transform copy = (Transform)base.Clone();
            copy.children = new List<Transform>();
            return copy;
        }
    }

    public class RectTransform : Transform
    {
        // Anchored at the lower left corner of the screen, so the anchored position is the position.
        public Vector2 anchoredPosition { get => position; set => position = value; }
    }

    public class AssetBundle : Object
    {
        static readonly HashSet<string> loaded = new HashSet<string>();
        readonly string path;

        AssetBundle(string path) => this.path = path;

        /// <summary>Null where the file is missing or the bundle is loaded already, as in the engine.</summary>
        public static AssetBundle LoadFromFile(string path)
        {
            path = Path.GetFullPath(path);
            return File.Exists(path) && loaded.Add(path) ? new AssetBundle(path) : null;
        }

        // The bundle's art is not here: its one asset is the blank panel that the mod asks for, a
        // canvas holding a panel with a background and two texts.
        public T LoadAsset<T>(string name) where T : Object
        {
            if (name != "Canvas")
                return null;
            GameObject canvas = new GameObject();
            canvas.AddComponent<Canvas>();
            GameObject panel = new GameObject(new RectTransform());
            canvas.transform.children.Add(panel.transform);
            panel.transform.children.Add(new GameObject(new RectTransform()).transform);
            for (int i = 0; i < 2; i++)
            {
                GameObject text = new GameObject(new RectTransform());
                text.AddComponent<TMPro.TextMeshProUGUI>();
                panel.transform.children.Add(text.transform);
            }
            return canvas as T;
        }

        public void Unload(bool unloadAllLoadedObjects) => loaded.Remove(path);
    }

    public class GUILayoutOption { }

    public static class GUI
    {
        public static bool changed;
    }

    public static class GUILayout
    {
        /// <summary>The controls of the last pass, numbered from 0, each its kind and caption or value.</summary>
        public static readonly List<string> controls = new List<string>();
        /// <summary>Input for the next pass by control number: any text presses a button, else it is
        /// typed into a text field or set into a toggle or slider.</summary>
        public static readonly Dictionary<int, string> input = new Dictionary<int, string>();

        /// <summary>One pass of a window; input that no control took is dropped after it.</summary>
        public static void Pass(Action window)
        {
            controls.Clear();
            GUI.changed = false;
            try { window(); }
            finally { input.Clear(); }
        }

        static string Take(string kind, string shown)
        {
            controls.Add(kind + ": " + shown);
            input.TryGetValue(controls.Count - 1, out string given);
            return given;
        }

        static T Changed<T>(T before, T after)
        {
            if (!Equals(before, after))
                GUI.changed = true;
            return after;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void Label(string text, params GUILayoutOption[] options) => Take("label", text);
        public static bool Button(string text, params GUILayoutOption[] options) => Changed(false, Take("button", text) != null);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) =>
            Changed(value, bool.TryParse(Take("toggle", text + " = " + value), out bool set) ? set : value);

        public static string TextField(string text, params GUILayoutOption[] options) => TextField(text, int.MaxValue, options);

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            string typed = Take("text", text);
            return Changed(text, typed == null ? text : typed.Substring(0, Math.Min(maxLength, typed.Length)));
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            float set = float.TryParse(Take("slider", value + " of " + leftValue + " to " + rightValue), out float given) ? given : value;
            return Changed(value, Math.Max(leftValue, Math.Min(rightValue, set)));
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 delta { get; set; }
    }

    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.Behaviour
    {
        // As in the engine, a text is set only on the thread that made it, the main thread.
        readonly int thread = Environment.CurrentManagedThreadId;
        string shown;
        public string text
        {
            get => shown;
            set => shown = thread == Environment.CurrentManagedThreadId ? value : throw new InvalidOperationException("set_text can only be called from the main thread.");
        }
    }
}
