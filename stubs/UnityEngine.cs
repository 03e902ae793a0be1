// Stand-in for UnityEngine, the engine the game and the plug-in run in. Unity is not on these
// machines: this file does the plain work that the plug-in and the host's example call, in memory.
// The scene is a list of GameObjects, a frame is one call of PlayerLoop.RunFrame, and textures are
// arrays of pixels, so there is no renderer.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool m_destroyed;

        public virtual string name { get => _name; set => _name = value; }

        // Unity's null check: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.m_destroyed;

        /// <summary>
        /// The object is destroyed at once in this stub, its children and components included.
        /// Unity only marks it and destroys it at the end of the current frame, so it stays usable
        /// until then.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Alive(obj))
            {
                obj.OnDestroyed();
            }
        }

        internal virtual void OnDestroyed() => m_destroyed = true;

        // Components of the active GameObjects in the scene.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.Scene.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();
    }

    public enum FindObjectsSortMode { None }

    public sealed class GameObject : Object
    {
        // The loaded scene: every GameObject not yet destroyed.
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        private readonly Transform _transform;
        private bool _active = true;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Scene.Add(this);
            _transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t)))
            {
                AddComponent(type);
            }
        }

        public Transform transform => _transform;
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake is sent here. Unity also sends OnEnable when the GameObject becomes active
        /// and OnDisable when it turns inactive.
        /// </summary>
        public void SetActive(bool value)
        {
            _active = value;
            // Unity wakes a component when its GameObject first becomes active.
            foreach (MonoBehaviour behaviour in GetComponentsInChildren<MonoBehaviour>())
            {
                behaviour.Wake();
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy)
            {
                behaviour.Wake();
            }
            return component;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        // This GameObject's components and those of everything below it, the active ones only.
        public T[] GetComponentsInChildren<T>() => !activeInHierarchy ? new T[0]
            : m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        /// <summary>
        /// This matches the name only. Unity's Find also reads a name containing a slash as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => Scene.FirstOrDefault(g => g.name == name && g.activeInHierarchy);

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            foreach (Transform child in transform.m_children.ToList())
            {
                Destroy(child.gameObject);
            }
            foreach (Component component in m_components.ToList())
            {
                Destroy(component);
            }
            transform.SetParent(null);
            Scene.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a plain field, so turning it on or off sends no OnEnable or OnDisable, as it
        /// would in Unity.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        private bool _awake;

        internal void Wake()
        {
            if (_awake || !gameObject.activeInHierarchy)
            {
                return;
            }
            _awake = true;
            Call("Awake");
        }

        // Runs the message method of that name, as Unity does, wherever the class declares it.
        internal void Call(string message)
        {
            for (Type type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null)
                {
                    continue;
                }
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException e)
                {
                    // Unity logs an exception from a message method and goes on with the frame.
                    System.Console.WriteLine("[Exception] " + e.InnerException);
                }
                return;
            }
        }

        internal override void OnDestroyed()
        {
            if (_awake)
            {
                Call("OnDestroy");
            }
            base.OnDestroyed();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 position;
        public Vector3 localScale = Vector3.one;
        public Transform parent { get; private set; }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        /// <summary>
        /// worldPositionStays is ignored here: position and localScale stay as they are, so
        /// lossyScale takes on the new parent's scale. Unity keeps the world scale by changing the
        /// local values.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }

        /// <summary>
        /// This looks only at direct children, by name. Unity's Find also follows a slash-separated
        /// path down the hierarchy.
        /// </summary>
        public Transform Find(string childName) => m_children.FirstOrDefault(c => c.name == childName);
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, offsetMin, offsetMax, anchoredPosition, sizeDelta;
    }

    // Stand-in for the engine's frame loop: the host runs each frame through it.
    public static class PlayerLoop
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();

        // The key counts as pressed during the next frame.
        public static void PressKey(KeyCode key) => Pressed.Add(key);

        public static void RunFrame(float seconds)
        {
            Time.time += seconds;
            Time.frameCount++;
            List<MonoBehaviour> behaviours = GameObject.Scene.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToList();
            foreach (MonoBehaviour behaviour in behaviours.Where(b => b != null && b.enabled))
            {
                // Only Update is called in this stub. Unity also calls Start once before a
                // behaviour's first Update, and LateUpdate after all Updates.
                behaviour.Call("Update");
            }
            Pressed.Clear();
        }

        // Destroys everything in the scene, so a new world can be built.
        public static void UnloadScene()
        {
            foreach (GameObject root in GameObject.Scene.Where(g => g.transform.parent == null).ToList())
            {
                Object.Destroy(root);
            }
        }
    }

    public static class Time
    {
        public static float time;
        public static int frameCount;
    }

    public enum KeyCode { None, K }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) => PlayerLoop.Pressed.Contains(key);
        /// <summary>
        /// This is true only during the frame after PressKey, the same as GetKeyDown. Unity's
        /// GetKey stays true for every frame the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => PlayerLoop.Pressed.Contains(key);
    }

    public static class Mathf
    {
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        public static Color Lerp(Color from, Color to, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(from.r + (to.r - from.r) * t, from.g + (to.g - from.g) * t, from.b + (to.b - from.b) * t, from.a + (to.a - from.a) * t);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32 }
    public enum RenderTextureReadWrite { Default }

    // A texture is its pixels in memory, rows from the bottom up as Unity keeps them.
    public abstract class Texture : Object
    {
        internal Color[] m_pixels = new Color[0];
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;

        internal void Resize(int w, int h)
        {
            width = w;
            height = h;
            m_pixels = new Color[w * h];
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) => Resize(width, height);
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

        public Color[] GetPixels() => (Color[])m_pixels.Clone();

        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int row = 0; row < blockHeight; row++)
            {
                Array.Copy(m_pixels, (y + row) * width + x, block, row * blockWidth, blockWidth);
            }
            return block;
        }

        public void SetPixels(Color[] colors) => Array.Copy(colors, m_pixels, m_pixels.Length);

        // Copies a block of the active render texture into this texture.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture from = RenderTexture.active;
            for (int row = 0; row < (int)source.height; row++)
            {
                Array.Copy(from.m_pixels, ((int)source.y + row) * from.width + (int)source.x, m_pixels, (destY + row) * width + destX, (int)source.width);
            }
        }

        // The pixels already live where they are used, so there is nothing to upload.
        public void Apply(bool updateMipmaps = true) { }
    }

    public static class ImageConversion
    {
        // Decodes a PNG or JPEG into the texture, which takes the image's size.
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // This stub never returns false. Unity's LoadImage returns false when the data cannot
            // be decoded.
            ImageResult image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
            tex.Resize(image.Width, image.Height);
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.m_pixels[y * image.Width + x] = new Color(image.Data[i] / 255f, image.Data[i + 1] / 255f, image.Data[i + 2] / 255f, image.Data[i + 3] / 255f);
                }
            }
            return true;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
        {
            var texture = new RenderTexture();
            texture.Resize(width, height);
            return texture;
        }

        public static void ReleaseTemporary(RenderTexture temp) => Object.Destroy(temp);
    }

    public static class Graphics
    {
        // Draws the source over the whole target, sampling the nearest pixel.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // Unity's Blit also makes dest the active render texture, but this stub leaves
            // RenderTexture.active as it was.
            for (int y = 0; y < dest.height; y++)
            {
                for (int x = 0; x < dest.width; x++)
                {
                    dest.m_pixels[y * dest.width + x] = source.m_pixels[y * source.height / dest.height * source.width + x * source.width / dest.width];
                }
            }
        }
    }

    public static class SystemInfo
    {
        // Blit and ReadPixels work on pixels in memory, so there is always a device to read from.
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.OpenGLCore;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null, OpenGLCore }
}
