// Stand-in for Il2CppInterop's runtime entry points (not the interop layer): Il2CppType.Of<T>() and
// IL2CPP.ResolveICall<T>(name), which binds the engine calls EngineReads names to the stand-in's
// own values, looking the object up by its Pointer.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class IL2CPP
    {
        static readonly Dictionary<string, string> Calls = new()
        {
            ["UnityEngine.Transform::get_position_Injected"] = nameof(Position),
            ["UnityEngine.Transform::get_rotation_Injected"] = nameof(Rotation),
            ["UnityEngine.Screen::get_height"] = nameof(ScreenHeight),
            ["UnityEngine.Renderer::get_bounds_Injected"] = nameof(RendererBounds),
        };

        /// <summary>
        /// Only these four engine calls resolve here, each to a managed method that reads the stub
        /// object; any other name throws MissingMethodException, unlike Il2CppInterop, which asks
        /// the IL2CPP runtime for any engine call.
        /// </summary>
        public static T ResolveICall<T>(string name) where T : Delegate =>
            Calls.TryGetValue(name, out var method)
                ? (T)Delegate.CreateDelegate(typeof(T), typeof(IL2CPP).GetMethod(method, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
                : throw new MissingMethodException("No icall named " + name);

        static T Of<T>(IntPtr self) where T : Il2CppObjectBase => (T)Il2CppObjectBase.FromPointer(self);

        static void Position(IntPtr self, out Vector3 value) => value = Of<Transform>(self).position;

        static void Rotation(IntPtr self, out Quaternion value) => value = Of<Transform>(self).rotation;

        static int ScreenHeight() => Screen.height;

        static void RendererBounds(IntPtr self, out Bounds value) => value = Of<Renderer>(self).bounds;
    }
}
