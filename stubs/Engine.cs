// Stand-in for the Unity engine (UnityEngine), not the engine: the scene of GameObjects and
// their components, the frame in Unity's order, time, keys and the log. It holds only what
// src/ calls, and Host, through which the stand-in game (example/) runs frames.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            obj.destroyed = true;
            obj.OnDestroyed();
        }

        internal virtual void OnDestroyed() { }

        // A destroyed Object compares equal to null, as in the engine.
        static bool Gone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => Gone(a) ? Gone(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Scene = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Scene.Add(this);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        internal override void OnDestroyed()
        {
            foreach (var c in components.ToList()) Destroy(c);
            Scene.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
        internal override void OnDestroyed() => gameObject.components.Remove(this);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        internal override void OnDestroyed()
        {
            base.OnDestroyed();
            Host.Send(this, "OnDestroy");
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        Vector3 right = new Vector3(1, 0, 0), up = Vector3.up, fwd = new Vector3(0, 0, 1);
        public Vector3 forward => fwd;

        // Set by the host: turns the object to look along forward, with up as near as it can.
        public void LookAlong(Vector3 forward, Vector3 upward)
        {
            fwd = forward.normalized;
            right = Cross(upward, fwd).normalized;
            up = Cross(fwd, right);
        }

        static Vector3 Cross(Vector3 a, Vector3 b) =>
            new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public Vector3 TransformVector(Vector3 v) => right * v.x + up * v.y + fwd * v.z;
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        LeftAlt, RightAlt,
    }

    public static class Input
    {
        public static bool GetKey(KeyCode key) => Host.HeldKeys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Host.PressedKeys.Contains(key);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    // The host program's side: it holds keys, runs frames and reads what they drew.
    public static partial class Host
    {
        public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();
        // Pressed this frame only; cleared when the frame ends.
        public static readonly HashSet<KeyCode> PressedKeys = new HashSet<KeyCode>();

        static List<MonoBehaviour> Behaviours(IEnumerable<GameObject> objects) =>
            objects.ToList().SelectMany(g => g.components.OfType<MonoBehaviour>()).ToList();

        // One frame: Start, Update, LateUpdate, the cameras, OnGUI, then time advances.
        public static void RunFrame(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Draws.Clear();
            List<MonoBehaviour> waiting;
            while ((waiting = Behaviours(GameObject.Scene).Where(b => !b.started).ToList()).Count > 0)
                foreach (var b in waiting)
                {
                    b.started = true;
                    if (!b.destroyed) Send(b, "Start");
                }
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var b in Behaviours(GameObject.Scene))
                    if (b.started && !b.destroyed) Send(b, message);
            foreach (var cam in Camera.allCameras)
            {
                foreach (var b in Behaviours(new[] { cam.gameObject }))
                    if (!b.destroyed) Send(b, "OnPreRender");
                cam.Render();
            }
            RunGui(Behaviours(GameObject.Scene));
            Time.unscaledTime += seconds;
            PressedKeys.Clear();
        }

        // Leaves the scene: every object is destroyed, and time, keys and draws start over.
        public static void Reset()
        {
            foreach (var g in GameObject.Scene.ToList()) Object.Destroy(g);
            Time.unscaledTime = 0;
            HeldKeys.Clear();
            PressedKeys.Clear();
            Draws.Clear();
            Mouse = new Vector2(0, 0);
        }

        // Calls one of Unity's messages, private or inherited, by name; an exception is
        // logged and the frame goes on, as in the engine.
        internal static void Send(MonoBehaviour target, string message)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, System.Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
                return;
            }
        }
    }
}
