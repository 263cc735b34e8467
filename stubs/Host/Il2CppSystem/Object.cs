// Stand-in for the IL2CPP runtime's Il2CppSystem.Object, Type and Delegate (not the runtime):
// plain managed objects; a Delegate wraps a managed delegate so Combine really chains the calls.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        public new Object MemberwiseClone() => (Object)Copy();
    }

    public class Type : Object
    {
        internal readonly System.Type Managed;

        internal Type(System.Type managed) => Managed = managed;

        public string Name => Managed.Name;
        public string Namespace => Managed.Namespace;
    }

    public class Delegate : Object
    {
        internal System.Delegate Managed;

        public static Delegate Combine(Delegate a, Delegate b)
        {
            var combined = (Delegate)(a ?? b).Copy();
            combined.Managed = System.Delegate.Combine(a?.Managed, b?.Managed);
            return combined;
        }
    }

    public class MulticastDelegate : Delegate
    {
    }
}
