// Stand-in for Unity's player loop and Time: Frame is the stand-in's own loop (no Unity counterpart).
// Each frame is one 0.02 s physics tick: FixedUpdate, the Rigidbody step, Update, the Animators,
// LateUpdate, then the objects Destroy was called on. Messages are found by reflection, as Unity does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float deltaTime => 0.02f;
        public static float fixedDeltaTime => 0.02f;
    }

    public static class Frame
    {
        internal static readonly List<Object> Doomed = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        public static void Run(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Time.frameCount++;
                Time.time += Time.deltaTime;
                SendAll("FixedUpdate");
                foreach (Rigidbody body in Live<Rigidbody>())
                {
                    body.Step(Time.fixedDeltaTime);
                }
                SendAll("Update");
                foreach (Animator animator in Live<Animator>().Where(a => a.enabled))
                {
                    animator.Pose(Time.deltaTime);
                }
                SendAll("LateUpdate");
                foreach (Object obj in Doomed.ToArray())
                {
                    Object.DestroyImmediate(obj);
                }
                Doomed.Clear();
            }
        }

        private static T[] Live<T>() =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        private static void SendAll(string message)
        {
            foreach (MonoBehaviour b in Live<MonoBehaviour>())
            {
                if (b.enabled && b.awake && !b.destroyed)
                {
                    Send(b, message);
                }
            }
        }

        /// <summary>Calls the behaviour's method of that name, if it has one; an exception is printed, as Unity logs it, and the loop goes on.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            if (!Messages.TryGetValue((b.GetType(), message), out MethodInfo method))
            {
                for (Type t = b.GetType(); t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[(b.GetType(), message)] = method;
            }
            try
            {
                method?.Invoke(b, null);
            }
            catch (TargetInvocationException ex)
            {
                System.Console.WriteLine("[Exception] " + ex.InnerException);
            }
        }
    }
}
