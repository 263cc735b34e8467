// Stand-in for the Unity engine's Resources (not the engine): Load returns what the game stand-in
// registered under a path; FindObjectsOfTypeAll searches every live object.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly Dictionary<string, Object> Registered = new();

        public static void Register(string path, Object asset) => Registered[path] = asset;

        public static Object Load(string path) => Registered.TryGetValue(path, out var o) ? o : null;

        public static T Load<T>(string path) where T : Object => Load(path) as T;

        public static Il2CppReferenceArray<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            Object.All().FindAll(o => type.Managed.IsInstanceOfType(o)).ToArray();
    }
}
