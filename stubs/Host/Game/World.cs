// Stand-in for the game's global world-state classes (not the game): the game state (InLevel ...)
// and focus state the example sets, the layer masks, the clustered renderer's camera, the HUD's
// image effect (OnRenderImage, which the engine calls at render), the effect light, the checkpoint
// reload ForgeCore hooks and the loaded-asset registry the example fills.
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

    // The game moves to another state; ForgeCore hooks it (a level ends when InLevel is left).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ChangeState(eGameStateName state) => CurrentStateName = state;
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
