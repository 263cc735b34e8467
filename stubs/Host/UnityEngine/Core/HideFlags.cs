// Stand-in for the Unity engine's HideFlags (not the engine): a plain flag value kept on each object.
namespace UnityEngine
{
    [System.Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
        HideAndDontSave = 61,
    }
}
