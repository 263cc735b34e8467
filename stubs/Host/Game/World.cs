// Stand-in for the game's global world-state classes (not the game): the game state (InLevel ...)
// and focus state the example sets, the layer masks, the clustered renderer's camera, the HUD's
// image effect (OnRenderImage, which the engine calls at render), the effect light, the checkpoint
// reload ForgeCore hooks and the loaded-asset registry the example fills. Entering a level loads the
// game's own shaders.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum eGameStateName
{
    Init, Lobby, Generating, InLevel, ExpeditionFail, ExpeditionSuccess, AfterLevel
}

public static class GameStateManager
{
    public static eGameStateName CurrentStateName;

    // The game moves to another state; ForgeCore hooks it (a level ends when InLevel is left). A
    // built level has the game's own shaders loaded (gear, surface, glass), with the properties
    // ForgeVisual writes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ChangeState(eGameStateName state)
    {
        CurrentStateName = state;
        if (state != eGameStateName.InLevel) return;
        if (Shader.Find("Cell/Player/CustomGearShader") == null)
            new Shader("Cell/Player/CustomGearShader", "_MainTex", "_Color", "_MetallicGlossMap", "_BumpMap", "_ShadingType",
                "_IsCustomGearMaterial", "_Cutoff", "_SupportsFPSRendering", "_EmissiveColor", "_EmissiveMap", "_EnableEmissive");
        if (Shader.Find("Cell/CellSurface/Default") == null)
            new Shader("Cell/CellSurface/Default", "_MainTex", "_Color", "_MetallicGlossMap", "_BumpMap", "_EmissiveColor", "_EmissiveMap", "_EnableEmissive");
        if (Shader.Find("GTFO/Glass") == null)
            new Shader("GTFO/Glass", "_Color", "_SupportsFPSRendering", "_Smoothness", "_Metallic", "_FresnelAlpha");
    }
}

public enum eFocusState
{
    None, FPS, Map, Inventory, PlayerOptions, PauseMenu, DesktopReloadWait, MainMenu
}

public static class FocusStateManager
{
    public static eFocusState CurrentState;
}

public static class LayerManager
{
    public static int MASK_WORLD = 1;
}

public class ClusteredRendering : MonoBehaviour
{
    public static ClusteredRendering Current;
    public Camera m_camera;
}

public class UI_Apply : MonoBehaviour
{
    // The HUD's image effect, run by the engine after the camera renders.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnRenderImage(RenderTexture src, RenderTexture dest) => Graphics.Blit(src, dest);
}

public class EffectLight : MonoBehaviour
{
    public float Intensity = 1f;
    public float Range = 10f;
    public Color Color = Color.white;
}

public static class CheckpointManager
{
    // The level goes back to its last checkpoint; ForgeCore hooks it (CheckpointReloaded).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ReloadCheckpoint()
    {
    }
}

public static class AssetShardManager
{
    public static readonly Dictionary<string, Object> Loaded = new();

    public static Object GetLoadedAsset(string path, bool silent = false) => Loaded.TryGetValue(path, out var asset) ? asset : null;
}
