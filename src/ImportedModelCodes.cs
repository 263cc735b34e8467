/*
 * Holds eight constant string codes, one for each way an imported model can fail: an invalid
 * descriptor or mesh, a texture count or decode failure, an over-budget model, an unavailable
 * shader, an unsupported cutout, or a failed build.
 */
namespace ForgeVisual;

public static class ImportedModelCodes
{
    public const string Descriptor = "imported-model-descriptor-invalid";
    public const string Mesh = "imported-model-mesh-invalid";
    public const string TextureCount = "imported-model-texture-count";
    public const string TextureDecode = "imported-model-texture-decode-failed";
    public const string OverBudget = "imported-model-over-budget";
    public const string ShaderUnavailable = "imported-model-shader-unavailable";
    public const string CutoutUnsupported = "imported-model-cutout-unsupported";
    public const string Build = "imported-model-build-failed";
}
