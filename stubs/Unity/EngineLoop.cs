// Stand-in for Unity's player loop and Time: scene loading, frames of 1/60 s, message order, end-of-frame destruction.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem;
using UnityEngine.Networking;

namespace UnityEngine
{
    internal static class EngineLoop
    {
        internal const float FrameTime = 1f / 60f;
        internal static Action<string> BuildScene;
        internal static readonly HashSet<string> Scenes = new();
        internal static string ActiveScene;
        internal static string pending;
        internal static bool loading;
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Coroutine> coroutines = new();
        internal static readonly List<(Object obj, float at)> doomed = new();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new();

        internal static IEnumerable<GameObject> Objects => objects.Where(g => !g.destroyed);

        internal static void Load(string name)
        {
            pending = null;
            foreach (var g in objects.ToList()) if (g && g.transform.parent is null) DestroyNow(g);
            doomed.Clear();
            Sweep();
            Resources.Clear();
            ActiveScene = name;
            loading = true;
            try { BuildScene?.Invoke(name); }
            finally { loading = false; }
            foreach (var g in objects.ToList()) if (g.activeInHierarchy) foreach (var c in g.components.ToList()) if (c is MonoBehaviour { awoken: false } m) m.Wake();
        }

        internal static void Frame()
        {
            if (pending != null) Load(pending);
            Time.frameCount++;
            Time.time += FrameTime;
            InputState.BeginFrame();
            foreach (var b in behaviours.ToList()) if (!b.started && b.awoken && b.isActiveAndEnabled) { b.started = true; b.Invoke("Start"); }
            // Physics steps once per frame with the 1/60 s frame time and FixedUpdate is never
            // sent, whereas Unity runs FixedUpdate and physics in fixed steps of fixedDeltaTime,
            // zero or more per frame.
            Physics.Simulate(Time.deltaTime);
            Run("Update");
            foreach (var c in coroutines.ToList()) if (!c.done && c.owner && c.Ready) c.Step();
            Run("LateUpdate");
            GUIHost.Frame(Behaviours("OnGUI"));
            for (var due = Due(); due.Count > 0; due = Due()) foreach (var o in due) DestroyNow(o);
            Sweep();
            UnityWebRequest.CompleteInFlight();
        }

        static void Run(string message) { foreach (var b in Behaviours(message)) if (b.started && b.isActiveAndEnabled) b.Invoke(message); }

        static List<Object> Due()
        {
            var due = doomed.Where(d => d.at <= Time.time).Select(d => d.obj).ToList();
            doomed.RemoveAll(d => d.at <= Time.time);
            return due;
        }

        internal static IReadOnlyList<MonoBehaviour> Behaviours(string message) =>
            behaviours.Where(b => b.isActiveAndEnabled && Method(b.GetType(), message, 0) != null).ToList();

        // Each object, then its components, in order; the active check (a walk up the parents) only for objects that hold a T.
        internal static IEnumerable<T> Found<T>() where T : Object
        {
            foreach (var g in objects)
            {
                bool? active = null;
                if (g is T self && (active ??= g.activeInHierarchy)) yield return self;
                foreach (var c in g.components)
                    if (c is T found && (active ??= g.activeInHierarchy)) yield return found;
            }
        }

        internal static MethodInfo Method(Type type, string message, int args)
        {
            if (methods.TryGetValue((type, message, args), out var found)) return found;
            for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                found = t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == message && !m.IsGenericMethod && (m.GetParameters().Length == args || m.GetParameters().Length == 0))
                    .OrderBy(m => m.GetParameters().Length == args ? 0 : 1).FirstOrDefault();
            return methods[(type, message, args)] = found;
        }

        internal static object Create(Type t) =>
            t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes) != null
                ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                var tree = go.Tree(true).ToList();
                foreach (var g in tree)
                    foreach (var m in g.components.OfType<MonoBehaviour>())
                        if (m.awoken && m.isActiveAndEnabled) m.Invoke("OnDisable");
                foreach (var g in tree)
                    foreach (var m in g.components.OfType<MonoBehaviour>().ToList())
                        if (m.awoken) { m.StopAll(); m.Invoke("OnDestroy"); }
                go.transform.parent?.children.Remove(go.transform);
                foreach (var g in tree) { g.destroyed = true; foreach (var c in g.components) c.destroyed = true; }
            }
            else if (o is Component c)
            {
                if (c is Transform) return;
                if (c is MonoBehaviour m && m.awoken)
                {
                    if (m.isActiveAndEnabled) m.Invoke("OnDisable");
                    m.StopAll(); m.Invoke("OnDestroy");
                }
                c.gameObject.components.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        static void Sweep()
        {
            objects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            coroutines.RemoveAll(c => c.done || !c.owner);
        }

        internal static void Reset()
        {
            // The old world goes as an unloaded scene does (OnDisable, OnDestroy), so the registries the game keeps in step empty too.
            foreach (var g in objects.ToList()) if (g && g.transform.parent is null) DestroyNow(g);
            foreach (var g in objects) { g.destroyed = true; foreach (var c in g.components) c.destroyed = true; }
            objects.Clear(); behaviours.Clear(); coroutines.Clear(); doomed.Clear();
            Resources.Clear(); Debug.Errors.Clear();
            ActiveScene = pending = null; loading = false;
            Time.frameCount = 0; Time.time = 0;
            Random.Seed(0);
        }
    }

    public static class Time
    {
        /// <summary>
        /// A constant 1/60 s here, whereas Unity measures each frame's real duration and scales it
        /// by timeScale.
        /// </summary>
        public static float deltaTime => EngineLoop.FrameTime;
        public static float unscaledDeltaTime => EngineLoop.FrameTime;
        /// <summary>
        /// Fixed and read-only in this stub; Unity's defaults to 0.02 but can be set.
        /// </summary>
        public static float fixedDeltaTime => .02f;
        public static float time { get; internal set; }
        public static float unscaledTime => time;
        /// <summary>
        /// Follows the simulated clock here, unlike Unity's, which reads real time since startup
        /// and keeps advancing within a frame.
        /// </summary>
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }
}
