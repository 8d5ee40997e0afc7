using System;
using Synotia.JediArena.Runtime.SettingsManagement;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Synotia.JediArena.Runtime.Game.Camera
{
    /// <summary>
    /// The local player's view: first person at the view target, or the third-person aim camera
    /// behind it at the range and height of the game settings, over one shoulder. It is itself the
    /// virtual camera its extensions (ThirdPersonCameraCollision) adjust, and places the output
    /// camera, its child, in LateUpdate before the presentation reads it.
    /// </summary>
    [DefaultExecutionOrder(-50)]
    [RequireComponent(typeof(ThirdPersonCameraCollision))]
    public class CameraSwitcher : CinemachineVirtualCameraBase
    {
        const string k_SwitchCameraAction = "Player/SwitchCamera";
        const string k_SwitchShoulderAction = "Player/SwitchShoulder";
        /// <summary>Sideways distance of the third-person camera from the view target, in metres.</summary>
        const float k_ShoulderOffset = 0.3f;

        static readonly CinemachineCore.Stage[] s_Stages =
        {
            CinemachineCore.Stage.Body, CinemachineCore.Stage.Aim, CinemachineCore.Stage.Noise, CinemachineCore.Stage.Finalize
        };

        UnityEngine.Camera m_OutputCamera;
        AvatarActions m_Actions;
        InputAction m_SwitchCamera;
        InputAction m_SwitchShoulder;
        Transform m_FirstPersonTarget;
        bool m_IsFirstPersonChosen;
        bool m_IsForcedThirdPerson;
        float m_ShoulderSide = 1f;
        float m_ThirdPersonRange;
        float m_ThirdPersonHeight;
        float m_DefaultFieldOfView;
        float m_FieldOfView;

        /// <summary>The chosen mode, unless following forces third person.</summary>
        public bool IsFirstPerson => m_IsFirstPersonChosen && !m_IsForcedThirdPerson;

        /// <summary>Raised with the new IsFirstPerson when it changes.</summary>
        public event Action<bool> OnCameraModeChanged;

        public UnityEngine.Camera OutputCamera => m_OutputCamera;

        /// <summary>The switcher's own copy of the input actions, for the binding overrides.</summary>
        public InputActionAsset InputAsset => m_Actions?.asset;

        void Awake()
        {
            // A rig built in code has no output camera yet: it gets one as its child.
            m_OutputCamera = GetComponentInChildren<UnityEngine.Camera>(true);
            if (m_OutputCamera == null)
            {
                m_OutputCamera = new GameObject("OutputCamera").AddComponent<UnityEngine.Camera>();
                m_OutputCamera.transform.SetParent(transform, false);
            }
            m_DefaultFieldOfView = m_OutputCamera.fieldOfView;
            m_FieldOfView = m_DefaultFieldOfView;
            m_Actions = new AvatarActions();
            m_SwitchCamera = m_Actions.asset.FindAction(k_SwitchCameraAction, true);
            m_SwitchShoulder = m_Actions.asset.FindAction(k_SwitchShoulderAction, true);
        }

        void OnEnable()
        {
            m_SwitchCamera.Enable();
            m_SwitchShoulder.Enable();
        }

        void OnDisable()
        {
            m_SwitchCamera.Disable();
            m_SwitchShoulder.Disable();
        }

        void OnDestroy()
        {
            m_Actions.Dispose();
        }

        void Update()
        {
            // While following, third person is forced and the choice is left as it was.
            if (m_SwitchCamera.WasPressedThisFrame() && !m_IsForcedThirdPerson)
            {
                m_IsFirstPersonChosen = !m_IsFirstPersonChosen;
                OnCameraModeChanged?.Invoke(IsFirstPerson);
            }
            if (m_SwitchShoulder.WasPressedThisFrame())
            {
                m_ShoulderSide = -m_ShoulderSide;
            }
        }

        void LateUpdate()
        {
            Transform target = IsFirstPerson ? m_FirstPersonTarget : Follow;
            if (target == null) return;
            Quaternion rotation = target.rotation;
            CameraState state = new CameraState { Lens = new LensSettings { FieldOfView = m_FieldOfView } };
            // Third person: back along the view by the range, raised by the height, to one side.
            state.RawPosition = IsFirstPerson
                ? target.position
                : target.position + Vector3.up * m_ThirdPersonHeight
                    + rotation * new Vector3(m_ShoulderSide * k_ShoulderOffset, 0f, -m_ThirdPersonRange);
            foreach (CinemachineCore.Stage stage in s_Stages)
                InvokePostPipelineStageCallback(this, stage, ref state, Time.deltaTime);
            m_OutputCamera.transform.SetPositionAndRotation(state.RawPosition, rotation);
            m_OutputCamera.fieldOfView = state.Lens.FieldOfView;
        }

        public void SetAimCamFollowTarget(Transform target)
        {
            Follow = target;
        }

        public void SetFirstPersonFollowTarget(Transform target)
        {
            m_FirstPersonTarget = target;
        }

        /// <summary>The settings' field of view in degrees; 0 keeps the camera's own.</summary>
        public void SetFieldOfView(int fieldOfView)
        {
            m_FieldOfView = fieldOfView == SettingsMath.k_CameraDefaultFieldOfView ? m_DefaultFieldOfView : fieldOfView;
        }

        /// <summary>Distance behind and height above the view target of the third-person camera, in metres.</summary>
        public void SetThirdPersonOffset(float range, float height)
        {
            m_ThirdPersonRange = range;
            m_ThirdPersonHeight = height;
        }

        public void SetForcedThirdPerson(bool isForced)
        {
            bool wasFirstPerson = IsFirstPerson;
            m_IsForcedThirdPerson = isForced;
            if (IsFirstPerson != wasFirstPerson) OnCameraModeChanged?.Invoke(IsFirstPerson);
        }
    }
}
