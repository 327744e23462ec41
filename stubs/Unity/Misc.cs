// Stand-in for Unity's Debug, Resources, Application, SceneManager, LayerMask, TextAsset and the script attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Debug
    {
        internal static readonly List<string> Errors = new();
        static void Write(string prefix, object message) => Console.WriteLine(prefix + message);
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message, Object context) { Write("Error: ", message); Errors.Add(message?.ToString()); }
        internal static void Exception(Exception e) { Write("Exception: ", e); Errors.Add(e.ToString()); }
    }

    public static class Resources
    {
        static readonly Dictionary<string, Object> assets = new();
        static readonly Dictionary<(string, Type), Object> builtin = new();
        internal static void Register(string path, Object asset)
        {
            assets[path] = asset;
            if (asset is not GameObject prefab) return;
            var tree = prefab.Tree(true).ToList();
            EngineLoop.objects.RemoveAll(tree.Contains);
            EngineLoop.behaviours.RemoveAll(b => tree.Contains(b.gameObject));
        }
        internal static void Clear() => assets.Clear();
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var asset) ? asset as T : null;
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (!builtin.TryGetValue((path, typeof(T)), out var asset)) builtin[(path, typeof(T))] = asset = (Object)EngineLoop.Create(typeof(T));
            return (T)asset;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Fixed at false here, whereas Unity reports whether the running platform is mobile.
        /// </summary>
        public static bool isMobilePlatform => false;
        public static bool CanStreamedLevelBeLoaded(string levelName) => EngineLoop.Scenes.Contains(levelName);
        /// <summary>
        /// Only prints the URL, whereas Unity hands it to the system, which opens it in a browser
        /// or other handler.
        /// </summary>
        public static void OpenURL(string url) => Console.WriteLine("open " + url);
    }

    public struct LayerMask
    {
        /// <summary>
        /// Only these built-in layer names resolve and any other name gives -1, whereas Unity also
        /// resolves layers named in the project settings.
        /// </summary>
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };
        public static int NameToLayer(string layerName) => Array.IndexOf(names, layerName);
    }

    public class TextAsset : Object
    {
        public string text { get; }
        internal TextAsset(string text) { this.text = text; }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type type;
        public RequireComponent(Type requiredComponent) { type = requiredComponent; }
    }
    /// <summary>
    /// Drops min and max, whereas Unity's attribute keeps them in public fields.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal Scene(string name) { this.name = name; }
        public string name { get; }
        public static bool operator ==(Scene lhs, Scene rhs) => lhs.name == rhs.name;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.name != rhs.name;
        public override bool Equals(object other) => other is Scene s && s == this;
        public override int GetHashCode() => name?.GetHashCode() ?? 0;
    }

    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => EngineLoop.pending = sceneName;
        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.sceneName = scene.name;
    }
}
