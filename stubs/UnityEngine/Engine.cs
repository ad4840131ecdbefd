// Stand-in for the Unity engine's scene and player loop: GameObjects and their components, the messages
// Start, Update, OnGUI and OnApplicationQuit (found by reflection, private ones too), coroutines, Destroy
// at the end of the frame, Application, Time and Debug. Application.Frame and Application.Quit are the
// host's own: the host runs the frames.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Object has no == overload here, so a destroyed object never compares equal to null, unlike
    /// Unity, where it does.
    /// </summary>
    public class Object
    {
        public string name;

        /// <summary>
        /// Queues the object for removal at the end of Frame without sending OnDisable or
        /// OnDestroy, which Unity sends.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj != null)
                Application.destroyed.Add(obj);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class Transform : Component
    {
        /// <summary>
        /// These are plain fields here: setting parent moves nothing and position is not worked out
        /// from it, unlike Unity's world-space transform.
        /// </summary>
        public Transform parent;
        public Vector3 position;
        public Quaternion rotation;
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        /// <summary>
        /// Rotates z degrees around z, then x around x, then y around y.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            double h = Math.PI / 360;
            float cx = (float)Math.Cos(x * h), sx = (float)Math.Sin(x * h), cy = (float)Math.Cos(y * h);
            float sy = (float)Math.Sin(y * h), cz = (float)Math.Cos(z * h), sz = (float)Math.Sin(z * h);
            return new Quaternion
            {
                x = cz * cy * sx + cx * sy * sz,
                y = cz * cx * sy - cy * sx * sz,
                z = cx * cy * sz - cz * sx * sy,
                w = cx * cy * cz + sx * sy * sz
            };
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        /// <summary>
        /// Unlike Unity, the routine is not tied to this behaviour, so it keeps running after
        /// Destroy, and no Coroutine handle is returned.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Application.Resume(new Application.Coroutine { routine = routine });
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public Transform transform { get; }

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Application.scene.Add(this);
        }

        /// <summary>
        /// Matches the exact name only, where Unity's Find also takes '/' paths and skips inactive
        /// objects.
        /// </summary>
        public static GameObject Find(string name) => Application.scene.FirstOrDefault(o => o.name == name);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake and OnEnable are not sent here, where Unity sends them during AddComponent.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            return component;
        }

        public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();

        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public enum RuntimePlatform
    {
        OSXEditor, OSXPlayer, WindowsPlayer, OSXWebPlayer, WindowsWebPlayer, WindowsEditor, IPhonePlayer, Android
    }

    public static class Application
    {
        internal class Coroutine
        {
            public IEnumerator routine;
            public int frame;
            public double until;
        }

        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly List<Object> destroyed = new List<Object>();
        static List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static double lastFrame = -1;
        static int frames;

        /// <summary>
        /// This is a fixed value, unlike Unity, which reports the platform it runs on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.WindowsEditor;
        public static string streamingAssetsPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "StreamingAssets");
        public static string temporaryCachePath { get; set; } = Path.GetTempPath();

        /// <summary>
        /// One frame: Start (once), Update, the coroutines whose wait is over, OnGUI, then what was destroyed goes.
        /// </summary>
        public static void Frame()
        {
            frames++;
            double now = clock.Elapsed.TotalSeconds;
            Time.deltaTime = lastFrame < 0 ? 0 : (float)(now - lastFrame);
            lastFrame = now;
            var behaviours = Behaviours();
            foreach (var behaviour in behaviours.Where(b => !b.started))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            foreach (var behaviour in behaviours)
                Send(behaviour, "Update");
            var waiting = coroutines;
            coroutines = new List<Coroutine>();
            foreach (var coroutine in waiting)
            {
                bool loading = coroutine.routine.Current is WWW www && !www.isDone;
                if (coroutine.frame < frames && now >= coroutine.until && !loading)
                    Resume(coroutine);
                else
                    coroutines.Add(coroutine);
            }
            // Called once per frame here, where Unity may call OnGUI several times a frame, once
            // per GUI event.
            foreach (var behaviour in behaviours)
                Send(behaviour, "OnGUI");
            GUILayout.EndFrame();
            foreach (var obj in destroyed)
            {
                if (obj is Component component)
                    component.gameObject.components.Remove(component);
                else if (obj is GameObject gameObject)
                    scene.RemoveAll(o => Under(o.transform, gameObject));
            }
            destroyed.Clear();
            Thread.Sleep(5);
        }

        /// <summary>
        /// Sends OnApplicationQuit, then empties the scene.
        /// </summary>
        public static void Quit()
        {
            foreach (var behaviour in Behaviours())
                Send(behaviour, "OnApplicationQuit");
            scene.Clear();
            coroutines.Clear();
            destroyed.Clear();
            GUILayout.EndFrame();
            lastFrame = -1;
        }

        internal static void Resume(Coroutine coroutine)
        {
            try
            {
                if (!coroutine.routine.MoveNext())
                    return;
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return;
            }
            coroutine.frame = frames;
            coroutine.until = clock.Elapsed.TotalSeconds + ((coroutine.routine.Current as WaitForSeconds)?.seconds ?? 0);
            coroutines.Add(coroutine);
        }

        static List<MonoBehaviour> Behaviours() => scene.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();

        static bool Under(Transform transform, GameObject root) =>
            transform != null && (transform.gameObject == root || Under(transform.parent, root));

        static void Send(MonoBehaviour target, string message)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (method == null)
                    continue;
                try
                {
                    method.Invoke(target, null);
                }
                catch (TargetInvocationException e)
                {
                    Console.WriteLine(e.InnerException);
                }
                return;
            }
        }
    }
}
