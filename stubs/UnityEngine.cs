// Stand-in for the Unity engine (UnityEngine): objects and components with their messages, one
// call that runs a frame in Unity's order, time, math, the animator, immediate-mode GUI and scene
// changes. It renders nothing; it is only as much engine as the plugin and the example call.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int lastId;
        readonly int id = ++lastId;
        internal bool destroyed;

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.live.SelectMany(g => g.components).OfType<T>().ToArray();

        /// <summary>Destroys a component, or a GameObject with all of its components; each
        /// behaviour gets OnDestroy at once.</summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (var c in go.components.ToArray()) Destroy(c);
                GameObject.live.Remove(go);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                (c as MonoBehaviour)?.Send("OnDestroy");
            }
            obj.destroyed = true;
        }

        // Like Unity, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            live.Add(this);
        }

        /// <summary>Creates the component and, for a behaviour, calls its Awake.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            (c as MonoBehaviour)?.Send("Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;

        /// <summary>Calls the engine message of this name if the class declares one, public or
        /// not; an exception is printed and the frame goes on, as in Unity.</summary>
        internal void Send(string message)
        {
            var key = (GetType(), message);
            if (!messages.TryGetValue(key, out var method))
            {
                for (var t = GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                        | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = method;
            }
            try { method?.Invoke(this, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
        }
    }

    /// <summary>The stand-in's main loop.</summary>
    public static class Engine
    {
        static double lastFrame;
        static float fixedTime;

        /// <summary>Runs one frame: Start of new behaviours, the fixed steps up to the new game
        /// time, the network messages, then Update and OnGUI of every started behaviour.</summary>
        public static void Frame()
        {
            double now = Time.realtimeSinceStartupAsDouble;
            if (Time.frameCount > 0)
                Time.deltaTime = (float)Math.Min(now - lastFrame, Time.maximumDeltaTime) * Time.timeScale;
            lastFrame = now;
            Time.frameCount++;

            foreach (var b in Behaviours(false))
            {
                b.started = true;
                b.Send("Start");
            }
            float target = Time.time + Time.deltaTime;
            while (fixedTime + Time.fixedDeltaTime <= target)
            {
                fixedTime += Time.fixedDeltaTime;
                Time.time = fixedTime;
                foreach (var b in Behaviours()) b.Send("FixedUpdate");
            }
            Time.time = target;
            Networking.NetworkServer.Poll();
            foreach (var client in Networking.NetworkClient.all.ToArray()) client.Poll();
            foreach (var b in Behaviours()) b.Send("Update");
            foreach (var b in Behaviours()) b.Send("OnGUI");
        }

        static List<MonoBehaviour> Behaviours(bool started = true) =>
            GameObject.live.SelectMany(g => g.components).OfType<MonoBehaviour>().Where(b => b.started == started).ToList();
    }

    public static class Time
    {
        static readonly double sinceStart = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
        static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Real seconds since the process started.</summary>
        public static double realtimeSinceStartupAsDouble => sinceStart + clock.Elapsed.TotalSeconds;
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Mathf
    {
        public static float Abs(float f) => Math.Abs(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static bool Approximately(float a, float b) =>
            Math.Abs(b - a) < Math.Max(1e-6f * Math.Max(Math.Abs(a), Math.Abs(b)), float.Epsilon * 8);
    }

    // ------------------------------------------------------------- Animation

    public enum AnimatorUpdateMode { Normal }

    /// <summary>Its states are the controller's clips; a trigger or Play starts the clip of that
    /// name at once, there are no transitions.</summary>
    public class Animator : Behaviour
    {
        AnimationClip current;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public float speed { get; set; } = 1f;
        public int layerCount => 1;
        /// <summary>One trigger per state, named like its clip.</summary>
        public int parameterCount => runtimeAnimatorController.animationClips.Length;

        public void SetTrigger(string name) =>
            current = runtimeAnimatorController.animationClips.FirstOrDefault(c => c.name == name) ?? current;

        /// <summary>A trigger starts its clip at once, so none is ever left pending.</summary>
        public void ResetTrigger(string name) { }

        public void Play(int stateNameHash, int layer, float normalizedTime) =>
            current = runtimeAnimatorController.animationClips.FirstOrDefault(c => Hash(c.name) == stateNameHash) ?? current;

        public bool IsInTransition(int layerIndex) => false;

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex) =>
            current == null ? new AnimatorClipInfo[0] : new[] { new AnimatorClipInfo { clip = current } };

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { shortNameHash = current == null ? 0 : Hash(current.name) };

        static int Hash(string name)
        {
            int h = 17;
            foreach (char ch in name) h = unchecked(h * 31 + ch);
            return h;
        }
    }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; }
    }

    public class AnimationClip : Object
    {
        public float length { get; set; }
        public bool isLooping { get; set; }
        public float frameRate { get; set; } = 60f;
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; }
    }

    public struct AnimatorClipInfo
    {
        public AnimationClip clip;
    }

    public struct AnimatorStateInfo
    {
        public int shortNameHash;
    }

    // ------------------------------------------------------------- GUI

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r; this.g = g; this.b = b; this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x; this.y = y; this.width = width; this.height = height;
        }
    }

    public class Texture2D : Object
    {
        public static Texture2D whiteTexture { get; } = new Texture2D();
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            normal.textColor = other.normal.textColor;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>Draws nothing: a label's text goes to standard output, at most once a second.</summary>
    public static class GUI
    {
        static double nextLabel;

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; }

        public static void DrawTexture(Rect position, Texture2D image) { }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            if (Time.realtimeSinceStartupAsDouble < nextLabel) return;
            nextLabel = Time.realtimeSinceStartupAsDouble + 1.0;
            Console.WriteLine(text);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static Scene active;

        public static event Action<Scene, Scene> activeSceneChanged;

        public static void LoadScene(string sceneName)
        {
            var previous = active;
            active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(previous, active);
        }
    }
}
