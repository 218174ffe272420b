// Stand-in for Unity's player loop and static services (not the real engine): the host drives
// each frame through Engine.RunFrame; Time, Debug, Random, Screen and Mathf as LethalGrace calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // One frame: Start once on each new component, then Update on each enabled one of an active object.
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.frameCount++;
            List<Behaviour> fresh;
            while ((fresh = Running().Where(b => !b.started).ToList()).Count > 0)
                foreach (Behaviour behaviour in fresh)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
            foreach (Behaviour behaviour in Running().ToList())
                if (!behaviour.destroyed && behaviour.isActiveAndEnabled)
                    Call(behaviour, "Update");
        }

        // A new, empty world: no objects and no scene listeners.
        public static void Reset()
        {
            GameObject.all.Clear();
            SceneManagement.SceneManager.ClearListeners();
        }

        private static IEnumerable<Behaviour> Running() => Object.FindObjectsOfType<Behaviour>().Where(b => b.enabled);

        // Unity's magic methods are private: they are found and called by reflection.
        internal static void Call(object target, string name)
        {
            var key = (target.GetType(), name);
            if (!methods.TryGetValue(key, out MethodInfo method))
                methods[key] = method = target.GetType().GetMethod(name,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine("[Error] " + message);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) =>
            minInclusive < maxExclusive ? random.Next(minInclusive, maxExclusive) : minInclusive;

        public static float Range(float minInclusive, float maxInclusive) =>
            minInclusive + (maxInclusive - minInclusive) * (random.Next(16777217) / 16777216f);
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static float Exp(float power) => MathF.Exp(power);
    }
}
