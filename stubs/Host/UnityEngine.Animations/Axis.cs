// Stand-in for the Unity engine's UnityEngine.Animations namespace (not the engine): its Axis flags,
// the one type it needs so that namespace exists for the plug-in's using line.
namespace UnityEngine.Animations
{
    [System.Flags]
    public enum Axis
    {
        None = 0, X = 1, Y = 2, Z = 4
    }
}
