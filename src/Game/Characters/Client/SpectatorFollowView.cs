/*
 * Drives the spectator's view target each frame. While following, the view sits at the followed
 * character's position with its yaw and a pitch smoothed between network ticks. Otherwise the
 * owner's predicted state is used. Initialize must run first, because Update does nothing while
 * the owner is null. Entering or leaving follow mode clears the resolved target and forces or
 * releases third person on the camera switcher.
 */
using Synotia.JediArena.Runtime.Game.Camera;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Networked;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Verfolger-Ansicht des Zuschauers: setzt das Blickziel auf Position plus Blickhoehe, Yaw der
    /// verfolgten Figur und geglaetteten Remote-Pitch. Ohne gefundenes Ziel gilt der eigene
    /// vorhergesagte Zustand.
    /// </summary>
    [DefaultExecutionOrder(20)]
    [DisallowMultipleComponent]
    internal sealed class SpectatorFollowView : MonoBehaviour
    {
        private ClientPlayerCharacter m_Owner;
        private Transform m_ViewTarget;
        private CameraSwitcher m_CameraSwitcher;

        private ClientPlayerCharacter m_Target;
        private int m_TargetClientNum = -1;

        // Der Remote-Pitch kommt nur pro Server-Tick: jeder neue Wert wird ueber ein Tick-Intervall
        // vom aktuell angezeigten Wert aus angeglichen.
        private float m_TickInterval;
        private float m_FromPitch;
        private float m_ToPitch;
        private float m_Pitch;
        private float m_PitchElapsed;
        private bool m_IsFollowing;

        public void Initialize(ClientPlayerCharacter owner, Transform viewTarget, CameraSwitcher cameraSwitcher)
        {
            m_Owner = owner;
            m_ViewTarget = viewTarget;
            m_CameraSwitcher = cameraSwitcher;
            // For example, a tick rate of 30 gives an interval of about 0.033 seconds, over which
            // each new pitch is blended.
            m_TickInterval = 1f / NetworkManager.Singleton.NetworkTickSystem.TickRate;
        }

        public void Shutdown()
        {
            SetFollowing(false);
            m_Owner = null;
            // The owner is cleared first, so Update stays idle until Unity removes the component
            // at the end of the frame.
            Destroy(this);
        }

        private void Update()
        {
            if (m_Owner == null)
            {
                return;
            }

            m_Owner.SampleFollowInput();// FOLLOW-Toggle wirkt pro Frame
            SetFollowing(m_Owner.IsFollowing);
            if (!m_IsFollowing)
            {
                return;
            }

            var state = m_Owner.PredictedState;
            var eyePosition = state.origin;
            var viewYaw = state.viewangles.y;
            var viewPitch = state.viewangles.x;
            ResolveTarget(m_Owner.FollowClientNum);
            if (m_Target != null)
            {
                // Position und Yaw der verfolgten Figur, nur der Pitch wird geglaettet.
                eyePosition = m_Target.transform.position;
                viewYaw = m_Target.RemoteViewYaw;
                viewPitch = SmoothPitch(m_Target.Networked.RemoteState.pitch);
            }

            // The eye height always comes from the owner's predicted view height, even while
            // following another character.
            m_ViewTarget.SetPositionAndRotation(
                eyePosition + Vector3.up * Jk2Units.ToMeters(state.viewheight),
                Quaternion.Euler(viewPitch, viewYaw, 0f));
        }

        private void SetFollowing(bool isFollowing)
        {
            if (isFollowing == m_IsFollowing)
            {
                return;
            }
            m_IsFollowing = isFollowing;
            m_Target = null;// frischer Abgleich bei (Re)Entry
            // Resetting the number to -1 makes the next resolved target count as new, so its pitch
            // is taken over without blending.
            m_TargetClientNum = -1;
            if (m_CameraSwitcher != null)
            {
                m_CameraSwitcher.SetForcedThirdPerson(isFollowing);
            }
        }

        private void ResolveTarget(int clientNum)
        {
            // The cached target is kept while the number is unchanged and the component still
            // exists. A destroyed target fails the Unity null check and triggers a new search.
            if (clientNum == m_TargetClientNum && m_Target != null)
            {
                return;
            }
            // Only a changed client number counts as new. Finding a target again under the same
            // number keeps the running pitch blend.
            var newTarget = clientNum != m_TargetClientNum;
            m_TargetClientNum = clientNum;
            m_Target = null;
            var spawned = NetworkedPlayerCharacter.Spawned;
            for (var i = 0; i < spawned.Count; i++)
            {
                var networked = spawned[i];
                if (networked.EntityNumber != clientNum || networked == m_Owner.Networked)
                {
                    continue;// verfolgt nie sich selbst
                }
                // Disabled client characters are skipped, which leaves the target null and keeps
                // the owner's state in use.
                if (networked.TryGetComponent(out ClientPlayerCharacter target) && target.enabled)
                {
                    m_Target = target;
                    break;
                }
            }
            if (m_Target != null && newTarget)
            {
                // Neues Ziel: Pitch sofort uebernehmen.
                var current = m_Target.Networked.RemoteState.pitch;
                m_FromPitch = current;
                m_ToPitch = current;
                m_Pitch = current;
                // An elapsed time of one full interval makes the blend factor 1 at once.
                m_PitchElapsed = m_TickInterval;//sofort sichtbar stehen
            }
        }

        private float SmoothPitch(float targetPitch)
        {
            // Example with a 0.05 s interval: the display shows 0 and the new tick value is 10, so
            // after 0.025 s the view shows 5. LerpAngle takes the short way around, so a blend
            // from 350 to 10 passes through 0.
            if (targetPitch != m_ToPitch)
            {
                // Nachtick: aktuellen (evtl. gerade noch interpolierenden) Wert als neuen Start nehmen
                m_FromPitch = m_Pitch;
                m_ToPitch = targetPitch;
                m_PitchElapsed = 0f;
            }
            m_PitchElapsed += Time.deltaTime;
            m_Pitch = Mathf.LerpAngle(m_FromPitch, m_ToPitch, Mathf.Clamp01(m_PitchElapsed / m_TickInterval));
            return m_Pitch;
        }
    }
}
