/*
 * Stand-in for the UnityEngine object model: game objects with components and transforms, the
 * overloaded == that makes a destroyed object equal to null, and the live-object lookup that the
 * host program uses to find behaviours to drive each frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppObjectBase
    {
        private bool _destroyed;

        public Object() : base(IntPtr.Zero) { }
        public Object(IntPtr ptr) : base(ptr) { }

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object obj)
        {
            if (obj is null) return;
            obj._destroyed = true;
            if (obj is GameObject go)
            {
                GameObject.Live.Remove(go);
                foreach (var c in go.Components) c._destroyed = true;
            }
        }

        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.Live.SelectMany(g => g.Components).OfType<T>().Where(c => !c._destroyed).ToArray();

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => other is Object o && this == o;

        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Live.Add(this);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            // Componentes injetados do IL2CPP so tem o construtor com o ponteiro.
            var c = (T)(typeof(T).GetConstructor(Type.EmptyTypes)?.Invoke(null)
                ?? Activator.CreateInstance(typeof(T), IntPtr.Zero)!);
            c.gameObject = this;
            // Um grafico de UI troca o Transform por um RectTransform, como no motor.
            if (c is UI.Graphic && transform is not RectTransform)
            {
                Components.Remove(transform);
                transform = new RectTransform { gameObject = this };
                Components.Add(transform);
            }
            Components.Add(c);
            return c;
        }

        public T? GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr ptr) : base(ptr) { }

        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component
    {
        public Transform? parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr ptr) : base(ptr) { }
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) : base(ptr) { }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class Texture2D : Object
    {
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public int width { get; }
        public int height { get; }

        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public void Apply() { }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f);
        public bool raycastTarget { get; set; } = true;
    }

    public sealed class Image : Graphic { }

    public sealed class GraphicRaycaster : MonoBehaviour { }
}
