// Stand-in for the Unity engine, which can't be had here: only the members the mod calls, plus a frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 one => new Vector3(1f, 1f, 1f);

        public static Vector3 operator *(Vector3 v, float f) => new Vector3(v.x * f, v.y * f, v.z * f);
    }

    public record struct Color(float r, float g, float b, float a);

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class RenderSettings
    {
        public static Color ambientLight;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class GameObject
    {
        public readonly string name;
        public readonly Transform transform;
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) MonoBehaviour.live.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // No hierarchy: the mod builds none, so an object's children are the object alone.
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => components.OfType<T>().ToArray();
    }

    public class Component
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string name => gameObject.name;

        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Transform : Component
    {
        public Vector3 localScale = Vector3.one;
    }

    public class Material
    {
        public Color color = new Color(1f, 1f, 1f, 1f);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material material = new Material();
    }

    public class Light : Component
    {
        public bool enabled = true;
        public float intensity = 1f;
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        private static double clock;

        private readonly List<(double at, Action run)> timers = new List<(double at, Action run)>();
        private bool started;

        // Stand-in only: one frame of the engine for every live behaviour.
        public static void RunFrame(float deltaTime)
        {
            // Every frame lasts exactly the given time here, unlike Unity, where deltaTime is the
            // measured length of the last frame.
            Time.deltaTime = deltaTime;
            clock += deltaTime;
            foreach (MonoBehaviour behaviour in live.ToArray())
                if (live.Contains(behaviour)) behaviour.Tick();
        }

        public void StartCoroutine(IEnumerator routine)
        {
            // As in Unity, the routine runs to its first yield at once. Any yield other than
            // WaitForSeconds waits zero seconds here, so a routine started from Start or Update
            // resumes in that same tick rather than on the next frame as Unity's yield null does.
            if (routine.MoveNext())
                After(routine.Current is WaitForSeconds wait ? wait.seconds : 0f, () => StartCoroutine(routine));
        }

        public void Invoke(string methodName, float time) => After(time, () => Call(methodName));

        internal void Destroy() => live.Remove(this);

        private void After(float seconds, Action run) => timers.Add((clock + seconds, run));

        private void Tick()
        {
            if (!started)
            {
                started = true;
                Call("Start");
            }
            Call("Update");
            foreach ((double at, Action run) timer in timers.ToArray())
                if (timer.at <= clock && live.Contains(this) && timers.Remove(timer)) timer.run();
        }

        private void Call(string methodName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(methodName, flags);
                if (method == null) continue;
                method.Invoke(this, null);
                return;
            }
        }
    }
}
