/*
 * Pulls a Cinemachine camera in toward its follow target when geometry lies between them. After
 * the Body stage, it sweeps a small box from the target toward the camera and moves the camera to
 * the first hit. The layer mask is built once in Awake.
 */
using Unity.Cinemachine;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Camera
{
    [AddComponentMenu("")] // Hide in menu
    public class ThirdPersonCameraCollision : CinemachineExtension
    {
        // Camera collider AABB: 2 * 0.0508 * 2 = 0.2032
        private static readonly Vector3 s_CameraHalfExtents = new Vector3(0.1016f, 0.1016f, 0.1016f);

        private int m_CollisionMask;

        protected override void Awake()
        {
            base.Awake();
            // Inverting the mask makes every layer except Player and Hitbox block the camera.
            m_CollisionMask = ~LayerMask.GetMask("Player", "Hitbox");
        }

        protected override void PostPipelineStageCallback(
            CinemachineVirtualCameraBase vcam,
            CinemachineCore.Stage stage,
            ref CameraState state,
            float deltaTime)
        {
            if (stage != CinemachineCore.Stage.Body)
            {
                return;
            }

            var follow = vcam.Follow;
            if (follow == null)
            {
                return;
            }

            var pivot = follow.position;
            var camPos = state.RawPosition;

            var backward = camPos - pivot;
            var backwardDistance = backward.magnitude;
            // This keeps the normalization below from dividing by near zero when the camera sits
            // on the pivot.
            if (backwardDistance < 0.001f)
            {
                return;
            }

            var backwardDirection = backward / backwardDistance;

            if (Physics.BoxCast(
                    pivot,
                    s_CameraHalfExtents,
                    backwardDirection,
                    out var hit,
                    Quaternion.identity,
                    backwardDistance,
                    m_CollisionMask,
                    QueryTriggerInteraction.Ignore))
            {
                // For example, with the camera 4 units back and a hit at 1.5, the camera ends 1.5
                // units from the pivot.
                state.RawPosition = pivot + backwardDirection * hit.distance;
            }
        }
    }
}
