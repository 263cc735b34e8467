// Stand-in for Il2CppInterop's object base, which the IL2CPP interop layer gives every game object:
// a stable per-object handle (Pointer) that maps back to the object, and WasCollected for destroyed objects.
using System;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        static readonly Dictionary<IntPtr, Il2CppObjectBase> Handles = new();
        static long _next;
        IntPtr _pointer;

        public IntPtr Pointer
        {
            get
            {
                lock (Handles)
                {
                    if (_pointer == IntPtr.Zero)
                    {
                        // The handle is made up on first read (16, 32, 48 and so on) and
                        // registered for FromPointer, whereas in Il2CppInterop Pointer is the
                        // native object's address.
                        _pointer = (IntPtr)(++_next * 16);
                        Handles[_pointer] = this;
                    }
                    return _pointer;
                }
            }
        }

        public bool WasCollected { get; internal set; }

        internal static Il2CppObjectBase FromPointer(IntPtr pointer)
        {
            lock (Handles) return Handles.TryGetValue(pointer, out var o) ? o : null;
        }

        internal void Forget()
        {
            WasCollected = true;
            lock (Handles) Handles.Remove(_pointer);
        }

        internal Il2CppObjectBase Copy()
        {
            var copy = (Il2CppObjectBase)base.MemberwiseClone();
            copy._pointer = IntPtr.Zero;
            copy.WasCollected = false;
            return copy;
        }

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        public T Cast<T>() where T : Il2CppObjectBase => (T)this;

        public Il2CppSystem.Type GetIl2CppType() => new(GetType());
    }
}
