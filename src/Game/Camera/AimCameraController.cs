using UnityEngine;
using UnityEngine.InputSystem;

namespace Synotia.JediArena.Runtime.Game.Camera
{
    /// <summary>
    /// Mouse look: turns the look transforms by the Look action's movement, yaw on the first,
    /// pitch on its child, which the player's command reads as its raw view angles.
    /// </summary>
    public class AimCameraController : MonoBehaviour
    {
        const string k_LookAction = "Player/Look";
        /// <summary>Degrees turned per pixel of mouse movement at sensitivity 1.</summary>
        const float k_DegreesPerPixel = 0.1f;
        /// <summary>Looking straight up or down stops short of 90, where yaw and pitch fold together.</summary>
        const float k_MaxPitch = 89f;

        AvatarActions m_Actions;
        InputAction m_Look;
        Transform m_YawTarget;
        Transform m_PitchTarget;
        float m_Yaw;
        float m_Pitch;
        float m_Sensitivity = 1f;
        bool m_IsPitchInverted;

        /// <summary>The controller's own copy of the input actions, for the binding overrides.</summary>
        public InputActionAsset InputAsset => m_Actions?.asset;

        void Awake()
        {
            m_Actions = new AvatarActions();
            m_Look = m_Actions.asset.FindAction(k_LookAction, true);
        }

        void OnEnable()
        {
            m_Look.Enable();
        }

        void OnDisable()
        {
            m_Look.Disable();
        }

        void OnDestroy()
        {
            m_Actions.Dispose();
        }

        void Update()
        {
            if (m_YawTarget == null || m_PitchTarget == null) return;
            Vector2 delta = m_Look.ReadValue<Vector2>() * (k_DegreesPerPixel * m_Sensitivity);
            m_Yaw = Mathf.Repeat(m_Yaw + delta.x, 360f);
            // Moving the mouse up looks up, a negative pitch; inverted, it looks down.
            m_Pitch = Mathf.Clamp(m_Pitch + (m_IsPitchInverted ? delta.y : -delta.y), -k_MaxPitch, k_MaxPitch);
            m_YawTarget.localRotation = Quaternion.Euler(0f, m_Yaw, 0f);
            m_PitchTarget.localRotation = Quaternion.Euler(m_Pitch, 0f, 0f);
        }

        public void SetMouseLook(float sensitivity, bool invertPitch)
        {
            m_Sensitivity = sensitivity;
            m_IsPitchInverted = invertPitch;
        }

        /// <summary>Look goes on from where the transforms point.</summary>
        public void SetTargets(Transform yaw, Transform pitch)
        {
            m_YawTarget = yaw;
            m_PitchTarget = pitch;
            m_Yaw = yaw.localEulerAngles.y;
            m_Pitch = Mathf.DeltaAngle(0f, pitch.localEulerAngles.x);
        }
    }
}
