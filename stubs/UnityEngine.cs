// Заглушка движка Unity (UnityEngine): только то, что вызывает плагин или хост.
// Это не движок: нет сцены, рендера и кадров. Instantiate копирует объект с компонентами,
// детьми и сериализуемыми полями (по значению, как Unity), AddComponent вызывает Awake,
// время игры (Time.time) двигает хост, AssetBundle ничего не загружает.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Only a null reference converts to false, while in Unity a destroyed object does too.
        /// Unity also overloads == the same way, which this stub leaves as plain reference
        /// comparison.
        /// </summary>
        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null);
        }

        public static GameObject Instantiate(GameObject original)
        {
            return Instantiate(original, null);
        }

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = CloneObject(original);
            copy.name = original.name + "(Clone)";
            copy.transform.parent = parent;
            return copy;
        }

        private static GameObject CloneObject(GameObject source)
        {
            var copy = new GameObject(source.name);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component component in source.components)
            {
                if (component is Transform)
                {
                    continue;
                }
                // Awake is not run on the copied components, while Unity calls Awake on the
                // components of an instantiated active object.
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                CopyFields(component, clone, typeof(Component));
                copy.Attach(clone);
            }
            foreach (Transform child in source.transform.children)
            {
                CloneObject(child.gameObject).transform.parent = copy.transform;
            }
            return copy;
        }

        // Сериализуемые классы, массивы и списки копируются по значению, ссылки на объекты движка — как есть
        private static object CopyValue(object value)
        {
            // References to engine objects keep pointing at the source, even those inside the
            // copied hierarchy. Unity redirects such references to the matching objects in the
            // copy.
            if (value == null || value is Object || value is string || value.GetType().IsValueType)
            {
                return value;
            }
            if (value is Array array)
            {
                var copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(CopyValue(array.GetValue(i)), i);
                }
                return copy;
            }
            if (value is IList list)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object element in list)
                {
                    copy.Add(CopyValue(element));
                }
                return copy;
            }
            if (!value.GetType().IsSerializable)
            {
                return value;
            }
            object clone = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, clone, typeof(object));
            return clone;
        }

        // Поля, объявленные ниже типа top; [NonSerialized] Unity не копирует
        private static void CopyFields(object source, object target, Type top)
        {
            for (Type type = source.GetType(); type != top; type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Private fields are copied as well, while Unity's clone carries over only
                    // public fields and private ones marked [SerializeField].
                    if (!field.IsNotSerialized)
                    {
                        field.SetValue(target, CopyValue(field.GetValue(source)));
                    }
                }
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform
        {
            get { return (Transform)components[0]; }
        }

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        // Как в Unity: Awake компонента вызывается сразу, какой бы ни была его видимость
        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            for (Type type = typeof(T); type != null; type = type.BaseType)
            {
                MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake != null)
                {
                    // Neither OnEnable nor Start follows, and an exception from Awake reaches the
                    // caller of AddComponent. Unity goes on to OnEnable and later Start, and it
                    // logs an exception from Awake instead of throwing it.
                    awake.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
                    break;
                }
            }
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            return (T)components.Find(component => component is T);
        }

        /// <summary>
        /// includeInactive is ignored and every child is searched, while Unity skips inactive
        /// children when it is false.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            foreach (Component component in components)
            {
                if (component is T match)
                {
                    found.Add(match);
                }
            }
            foreach (Transform child in transform.children)
            {
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>() where T : Component
        {
            return gameObject.GetComponent<T>();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        /// <summary>
        /// This is a plain field set by the host, not tied to localPosition or parent. In Unity,
        /// position is the world position derived from them.
        /// </summary>
        public Vector3 position;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform parent
        {
            get { return _parent; }
            set
            {
                _parent?.children.Remove(this);
                _parent = value;
                _parent?.children.Add(this);
            }
        }

        public Vector3 lossyScale
        {
            get { return _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale); }
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == ancestor)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class Light : Behaviour
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public struct Bounds
    {
        public Vector3 size;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Awake is not called here, while Unity's CreateInstance calls it.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public float magnitude
        {
            get { return (float)Math.Sqrt(x * x + y * y + z * z); }
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (a - b).magnitude;
        }

        public static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public static Quaternion identity
        {
            get { return new Quaternion { w = 1f }; }
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = 57.29578f;

        public static float Atan2(float y, float x)
        {
            return (float)Math.Atan2(y, x);
        }

        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Sqrt(float f)
        {
            return (float)Math.Sqrt(f);
        }

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }
    }

    // Время игры в секундах; в игре его двигает движок, здесь — хост
    public static class Time
    {
        public static float time { get; set; }
    }

    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.WriteLine("[Error  : Unity Log] " + message);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color clear
        {
            get { return new Color(0f, 0f, 0f, 0f); }
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public class Texture2D : Object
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

        public void SetPixel(int x, int y, Color color)
        {
            _pixels[y * width + x] = color;
        }

        public Color GetPixel(int x, int y)
        {
            return _pixels[y * width + x];
        }

        // Загрузка в видеопамять: рендера нет, пиксели уже на месте
        public void Apply()
        {
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            // rect and pivot are ignored and the whole texture is kept, while Unity cuts the
            // sprite from rect and places it by pivot.
            return new Sprite { texture = texture };
        }
    }

    // Формат бандлов движка не воссоздаётся: бандл не загружается никогда
    public class AssetBundle : Object
    {
        public static AssetBundle LoadFromFile(string path)
        {
            return null;
        }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            return null;
        }

        public string[] GetAllAssetNames()
        {
            return new string[0];
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return null;
        }
    }
}
