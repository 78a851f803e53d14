// Stand-in for the Unity engine: game objects, components, the frame loop, time, math, IMGUI and audio.
using System.Reflection;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class Object
    {
        public string name;

        /// <summary>
        /// Only a GameObject is destroyed, immediately, with OnDestroy sent to its own components;
        /// Unity also destroys components, defers destruction to the end of the frame and takes
        /// child objects with their parent.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is not GameObject gameObject || !GameObject.live.Remove(gameObject)) return;
            foreach (Component component in gameObject.components) component.Send("OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component => Tree(transform).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
        private static IEnumerable<Transform> Tree(Transform root) => root.children.SelectMany(Tree).Prepend(root);
        // Unity calls its messages (Awake, Update, ...) by name, whatever their access.
        internal void Send(string message) => GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class MonoBehaviour : Component { }

    public sealed class Transform : Component
    {
        public Quaternion localRotation = Quaternion.identity;
        internal readonly List<Transform> children = new();
        public void SetParent(Transform parent) => parent.children.Add(this);
    }

    public sealed class GameObject : Object
    {
        public static readonly List<GameObject> live = new();
        internal readonly List<Component> components = new();
        public Transform transform { get; }

        public GameObject(string name) { this.name = name; live.Add(this); transform = AddComponent<Transform>(); }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new() { gameObject = this };
            components.Add(component);
            component.Send("Awake");
            return component;
        }

        // Real null when there is none, so that `??` works.
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
    }

    // The player loop, which the host runs once a frame.
    public static class Engine
    {
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime; Time.time += deltaTime; Time.unscaledTime += deltaTime;
            GUI.drawn.Clear();
            // Each message is sent once a frame here, while Unity calls OnGUI several times a
            // frame, once per GUI event.
            foreach (string message in new[] { "Update", "LateUpdate", "OnGUI" })
                foreach (Component component in GameObject.live.ToArray().SelectMany(o => o.components.ToArray())) component.Send(message);
            foreach (AudioSource source in GameObject.live.SelectMany(o => o.components.OfType<AudioSource>()))
                if (source.isPlaying && (source.time += deltaTime) >= source.clip.length) source.Stop();
        }
    }

    public static class Time
    {
        public static float time, unscaledTime, deltaTime;
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static Quaternion identity => new(0, 0, 0, 1);

        // Degrees, applied in Unity's order: z, then x, then y.
        public static Quaternion Euler(float x, float y, float z)
        {
            float r = MathF.PI / 360f, cx = MathF.Cos(x * r), sx = MathF.Sin(x * r), cy = MathF.Cos(y * r), sy = MathF.Sin(y * r), cz = MathF.Cos(z * r), sz = MathF.Sin(z * r);
            return new(cy * sx * cz + sy * cx * sz, sy * cx * cz - cy * sx * sz, cy * cx * sz - sy * sx * cz, cy * cx * cz + sy * sx * sz);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            // The shorter way round.
            if (dot < 0f) { dot = -dot; b = new(-b.x, -b.y, -b.z, -b.w); }
            float angle = MathF.Acos(Math.Min(dot, 1f)), sin = MathF.Sin(angle);
            if (sin < 1e-5f) return b;
            float wa = MathF.Sin((1f - t) * angle) / sin, wb = MathF.Sin(t * angle) / sin;
            return new(wa * a.x + wb * b.x, wa * a.y + wb * b.y, wa * a.z + wb * b.z, wa * a.w + wb * b.w);
        }
    }

    public record struct Rect(float x, float y, float width, float height)
    {
        internal bool Contains(float px, float py) => px >= x && px < x + width && py >= y && py < y + height;
    }

    // Immediate-mode GUI: records what is drawn; a button answers the frame's click inside it.
    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static (float x, float y)? click;
        public static readonly List<string> drawn = new();
        private static Rect window;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            drawn.Add($"window {id} \"{text}\" {clientRect}");
            window = clientRect;
            func(id);
            window = default;
            return clientRect;
        }

        public static void Label(Rect position, string text) => drawn.Add($"label \"{text}\" {position}");

        /// <summary>
        /// True on any frame whose click falls inside, measured from the enclosing window's corner;
        /// a Unity button answers only a mouse release that follows a press on it.
        /// </summary>
        public static bool Button(Rect position, string text)
        {
            drawn.Add($"button \"{text}\" {position}");
            return click is var (x, y) && position.Contains(x - window.x, y - window.y);
        }

        /// <summary>
        /// Empty here; in Unity it lets the user drag the window by that area.
        /// </summary>
        public static void DragWindow(Rect position) { }
    }

    public sealed class AudioClip : Object
    {
        private float[] data;
        private int samples, frequency;
        public float length => (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new() { name = name, data = new float[lengthSamples * channels], samples = lengthSamples, frequency = frequency };
        public bool SetData(float[] data, int offsetSamples) { data.CopyTo(this.data, offsetSamples); return true; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear }

    public sealed class AudioSource : Component
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public AudioRolloffMode rolloffMode;
        public bool playOnAwake, loop;
        public float volume, spatialBlend, minDistance, maxDistance, dopplerLevel, time;
        public bool isPlaying { get; private set; }
        public void Play() { time = 0f; isPlaying = clip != null; }
        public void Stop() { time = 0f; isPlaying = false; }
    }
}

namespace UnityEngine.Audio
{
    public sealed class AudioMixerGroup : Object { }
}
