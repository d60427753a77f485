// Stand-in for the UnityEngine engine: the members GyattAntiCheat and the stand-in game call, and a frame step.
// No scenes, rendering, physics or real time: a host calls Engine.RunFrame to run components and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static float Distance(Vector3 a, Vector3 b) =>
            (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));

        /// <summary>
        /// Compares exactly, whereas Unity's == treats vectors closer than about 1e-5 as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && v == this;
        public override int GetHashCode() => (x, y, z).GetHashCode();
    }

    public static class Time
    {
        public static float deltaTime;
        public static float time;
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class WaitForSeconds
    {
        public readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class MonoBehaviour
    {
        /// <summary>
        /// Each component gets its own Transform here; in Unity, all components of a GameObject
        /// share one.
        /// </summary>
        public Transform transform { get; } = new Transform();

        /// <summary>
        /// Returns nothing here; Unity returns a Coroutine that can be passed to StopCoroutine.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => Engine.Resume(routine);
    }

    public class GameObject
    {
        public string name;

        public GameObject(string name) => this.name = name;

        public T AddComponent<T>() where T : MonoBehaviour => (T)AddComponent(typeof(T));

        public MonoBehaviour AddComponent(Type componentType)
        {
            var component = (MonoBehaviour)Activator.CreateInstance(componentType, true);
            Engine.Components.Add(component);
            Engine.NotStarted.Add(component);
            Engine.Call(component, "Awake");
            return component;
        }
    }

    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Components = new List<MonoBehaviour>(), NotStarted = new List<MonoBehaviour>();
        private static readonly List<(float At, IEnumerator Routine)> Waiting = new List<(float, IEnumerator)>();

        // One frame: Start on new components, Update on all, then coroutines whose wait has passed.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (MonoBehaviour component in NotStarted.ToArray())
            {
                NotStarted.Remove(component);
                Call(component, "Start");
            }
            foreach (MonoBehaviour component in Components.ToArray())
                Call(component, "Update");
            foreach (var waiting in Waiting.ToArray())
            {
                if (waiting.At > Time.time)
                    continue;
                Waiting.Remove(waiting);
                Resume(waiting.Routine);
            }
        }

        internal static void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
                Waiting.Add((Time.time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0f), routine));
        }

        internal static void Call(MonoBehaviour component, string method) =>
            component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
    }
}
