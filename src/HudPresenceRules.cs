/*
 * Boolean rules deciding which HUD parts appear, from flags the caller supplies. Spectator view
 * means spectating without following anyone; it always shows the crosshair and names and leaves
 * the crosshair untinted.
 */
namespace Synotia.JediArena.Runtime
{
    // Pure HUD presence rules kept separate from element positioning.
    internal static class HudPresenceRules
    {
        internal static bool IsSpectatorView(bool isSpectator, bool isFollowing)
        {
            return isSpectator && !isFollowing;
        }

        internal static bool IsStatusDrawn(bool isSpectatorView, bool isAlive, bool isScoreboardShown)
        {
            return !isSpectatorView && isAlive && !isScoreboardShown;
        }

        internal static bool IsCrosshairDrawn(bool isSpectatorView, bool isAlive, bool isScoreboardShown, bool isFallingToDeath)
        {
            // Falling to death hides the crosshair in every case, spectator view included.
            if (isFallingToDeath) return false;

            // Example: a dead player following someone is not in spectator view, so isAlive false
            // gives no crosshair.
            return isSpectatorView || (isAlive && !isScoreboardShown);
        }

        internal static bool AreCrosshairNamesDrawn(bool isSpectatorView, bool isAlive, bool isScoreboardShown)
        {
            return isSpectatorView || (isAlive && !isScoreboardShown);
        }

        internal static bool IsCrosshairTinted(bool isSpectatorView)
        {
            return !isSpectatorView;
        }

        internal static bool IsWarmupDrawn(bool isFollowing)
        {
            return !isFollowing;
        }
    }
}
