/*
 * Holds static state about the local player: the registered owner character and a cached screen
 * camera. The properties read from the owner and return -1, null, zero or false when none is set,
 * so callers can query them at any time. Set and Clear bracket the owner's lifetime. TryGetCamera
 * searches for the camera again only when the cached one is gone or disabled.
 */
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    using Camera = UnityEngine.Camera;
    /// <summary>How the host client's body is seen.</summary>
    internal static class LocalViewer
    {
        private const double k_MillisecondsPerSecond = 1000d;
        private const int k_NoEntity = -1;

        private static ClientPlayerCharacter s_Owner;
        private static Camera s_Camera;
        /// <summary>
        /// A reused scratch buffer for camera enumeration. It grows when there are more cameras and
        /// is cleared after each scan.
        /// </summary>
        private static Camera[] s_CameraBuffer = new Camera[4];

        public static bool HasPlayer => s_Owner != null;

        public static int EntityNumber => s_Owner != null ? s_Owner.Networked.EntityNumber : k_NoEntity;

        public static bool IsFirstPerson => s_Owner != null && s_Owner.IsFirstPerson;

        public static PlayerState State => s_Owner != null ? s_Owner.PredictedState : null;

        public static uint MindTrickTargets =>
            s_Owner != null ? s_Owner.Networked.RemoteState.mindTrickTargets : 0u;

        public static int ServerTimeMs
        {
            get
            {
                var manager = NetworkManager.Singleton;
                // Server time in seconds is truncated to whole milliseconds, so 12.3456 s gives
                // 12345. The result is zero without a NetworkManager.
                return manager != null ? (int)(manager.ServerTime.Time * k_MillisecondsPerSecond) : 0;
            }
        }

        public static void Set(ClientPlayerCharacter owner)
        {
            s_Owner = owner;
        }

        public static void Clear(ClientPlayerCharacter owner)
        {
            // Only the registered owner can clear itself, so a late Clear from a replaced owner
            // leaves the new owner in place.
            if (s_Owner == owner) {
                s_Owner = null;
            }
        }

        public static bool HasActivePower(ForcePower power)
        {
            var state = State;
            // Bit n of forcePowersActive marks power n as active; a power with value 3 tests mask
            // 8.
            return state != null && (state.fd.forcePowersActive & (1 << (int)power)) != 0;
        }

        /// <summary>
        /// Camera sprites are placed relative to whichever camera the game draws with, taken as
        /// the first active camera that renders to the screen.
        /// </summary>
        public static bool TryGetCamera(out Camera camera)
        {
            if (s_Camera == null || !s_Camera.isActiveAndEnabled) {
                s_Camera = FindScreenCamera();
            }

            camera = s_Camera;
            return camera != null;
        }

        private static Camera FindScreenCamera()
        {
            var cameraCount = Camera.allCamerasCount;
            if (cameraCount > s_CameraBuffer.Length) {
                s_CameraBuffer = new Camera[cameraCount];
            }

            cameraCount = Camera.GetAllCameras(s_CameraBuffer);
            Camera candidate = null;
            for (var i = 0; i < cameraCount; i++) {
                // The first camera with no target texture wins. Later cameras are still visited so
                // that their slots get cleared.
                if (candidate == null && s_CameraBuffer[i].targetTexture == null) {
                    candidate = s_CameraBuffer[i];
                }

                // Nulling the slots keeps the static buffer from holding camera references between
                // scans.
                s_CameraBuffer[i] = null;
            }

            return candidate;
        }
    }
}
