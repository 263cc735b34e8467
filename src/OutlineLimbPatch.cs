using System;

using ForgeCore;

namespace ForgeVisual
{
    /// <summary>
    /// When an outlined enemy's limb is destroyed, its outline is drawn again so a limb that was showing
    /// is no longer drawn where it used to be.
    /// </summary>
    internal static class OutlineLimbPatch
    {
        // Nothing here writes into the game: it only asks the outline pipeline to let go of what is gone.
        internal static void Destroyed(Dam_EnemyDamageLimb limb)
        {
            // The try keeps a failure here from escaping into the game's limb destruction.
            try
            {
                // Whoever the limb belongs to changed shape, so redraw from what is there now.
                Dam_EnemyDamageBase damage = limb.m_base;
                // A limb without a damage base passes a null owner.
                OutlineDraw.LimbDestroyed(damage == null ? null : damage.Owner);
            }
            catch (Exception error)
            {
                Plugin.Logger.ErrorOnce("visual-outline-limb-update-failed", $"Outline limb update failed: {error}");
            }
        }
    }
}
