// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, TMPro): plain objects that let the plug-in's
// code run. No engine loop, lifecycle or rendering: the host's part calls Awake and frame methods itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>A deep copy of the object with its children and components; references inside it
        /// point into the copy.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            Copy(original.transform, map);
            foreach (var copy in map.Values)
                for (var type = copy.GetType(); type != null; type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(copy) is Object value && map.TryGetValue(value, out var mapped))
                            field.SetValue(copy, mapped);
            // The copy keeps the original's name, while Unity appends "(Clone)"; no Awake runs
            // here, while Unity calls it on the copy.
            var result = (GameObject)map[original];
            result.transform.SetParent(parent, false);
            return result;
        }

        private static void Copy(Transform transform, Dictionary<Object, Object> map)
        {
            var original = transform.gameObject;
            var copy = (GameObject)original.MemberwiseClone();
            map[original] = copy;
            copy.components = original.components.ConvertAll(c => (Component)(map[c] = (Component)c.MemberwiseClone()));
            foreach (var child in transform.children)
                Copy(child, map);
            ((Transform)map[transform]).children = transform.children.ConvertAll(c => (Transform)map[c]);
        }

        /// <summary>
        /// Only detaches; unlike Unity, the object stays whole and never compares equal to null
        /// afterwards.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (obj is Component component)
                component.gameObject.components.Remove(component);
            else if (obj is GameObject go)
                go.transform.SetParent(null);
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new();

        public GameObject(string name = "", params Type[] types)
        {
            this.name = name;
            if (!types.Contains(typeof(RectTransform)))
                AddComponent(typeof(Transform));
            foreach (var type in types)
                AddComponent(type);
        }

        public Transform transform => GetComponent<Transform>();
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Checks each object's own activeSelf, so objects under an inactive parent still count
        /// here; Unity skips them unless includeInactive is true.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            transform.Tree().Select(t => t.gameObject).Where(g => includeInactive || g.activeSelf).SelectMany(g => g.components.OfType<T>()).ToArray();

        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.GetComponent<T>() is { } found)
                    return found;
            return default;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        public Transform parent { get; private set; }
        /// <summary>
        /// Stays as set whatever the parent does, and SetParent ignores worldPositionStays; in
        /// Unity the position follows the parent.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Direct children only; Unity's Find also takes paths such as "a/b".
        /// </summary>
        public Transform Find(string name) => children.Find(c => c.name == name);
        internal IEnumerable<Transform> Tree() => children.SelectMany(c => c.Tree()).Prepend(this);

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            this.parent?.children.Remove(this);
            this.parent = parent;
            parent?.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;

        /// <summary>Bottom-left, top-left, top-right, bottom-right, from position, pivot, size and scale.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            // Ignores anchors, anchoredPosition and rotation and takes sizeDelta as the full size,
            // which Unity does only when anchorMin equals anchorMax.
            float w = sizeDelta.x * lossyScale.x, h = sizeDelta.y * lossyScale.y;
            float x = position.x - pivot.x * w, y = position.y - pivot.y * h;
            corners[0] = new Vector3(x, y, 0);
            corners[1] = new Vector3(x, y + h, 0);
            corners[2] = new Vector3(x + w, y + h, 0);
            corners[3] = new Vector3(x + w, y, 0);
        }
    }

    public record struct Vector2(float x, float y);

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 operator *(Vector3 v, float f) => new(v.x * f, v.y * f, v.z * f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    }

    public struct Quaternion
    {
        /// <summary>
        /// The fieldless default; Unity's identity is (0,0,0,1).
        /// </summary>
        public static Quaternion identity => default;
    }

    public record struct Color(float r, float g, float b, float a = 1f)
    {
        public static Color white => new(1, 1, 1);
        public static Color grey => new(0.5f, 0.5f, 0.5f);
        public static Color red => new(1, 0, 0);
        public static Color clear => new(0, 0, 0, 0);
    }

    public static class Mathf
    {
        public static float Sin(float f) => (float)Math.Sin(f);
    }

    /// <summary>Set by the host's part.</summary>
    public static class Time
    {
        public static float time;
    }

    /// <summary>Set by the host's part.</summary>
    public static class Screen
    {
        public static int width = 1920;
    }

    public sealed class Sprite : Object { }

    public sealed class Material : Object { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public Material material;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1;
    }

    public sealed class ScrollRect : Behaviour
    {
        public float scrollSensitivity = 1;
    }

    public sealed class LayoutElement : Behaviour
    {
        public bool ignoreLayout;
    }

    public sealed class CanvasGroup : Component
    {
        public bool blocksRaycasts = true, interactable = true;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
    }
}
