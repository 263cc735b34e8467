// Replacement of the ForgeCore plug-in (not the published one), written from what ForgeVisual calls:
// the plug-in itself, which the loader starts before the mods that depend on it.
using BepInEx;
using BepInEx.Unity.IL2CPP;

namespace ForgeCore;

[BepInPlugin(Id, "ForgeCore", "1.0.0")]
public sealed class ForgeCorePlugin : BasePlugin
{
    public const string Id = "EvtaNix.ForgeCore";

    // Joins the game's level end and checkpoint reload, so GameEvents fire from the game's own calls.
    public override void Load()
    {
        GameEvents.Hook();
        Log.LogInfo("ForgeCore ready; settings are kept in " + Settings.Folder);
    }
}
