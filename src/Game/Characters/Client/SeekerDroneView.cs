/*
 * Places and turns a seeker drone model around a player each frame from the replicated player
 * state. Tick hides the model when the entity lacks EF_SEEKERDRONE or is hidden. Otherwise it
 * loads the model once, derives an orbit angle from server time and sets the model's pose. The
 * position sinks toward the player when the generic enemy index holds an expiry time, while the
 * look direction is always taken from the unsunk orbit point.
 */
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// The Seeker Drone model for a player whose entity carries EF_SEEKERDRONE. It orbits the player with a
    /// small vertical bob; when generic1 holds an expiry time the drone sinks as that time approaches.
    /// Otherwise it faces the player generic1 names while that player is visible, or looks around slowly.
    /// </summary>
	internal sealed class SeekerDroneView
	{
		private const string k_ModelKey = "models/items/remote";

		private const float k_HeightUnits = 40f;
		private const float k_SinkUnits = 55f;
		private const int k_SinkTimeScale = 80;

		private const float k_OrbitRadiusUnits = 20f;
		private const float k_OrbitBobUnits = 5f;
		private const int k_OrbitTimeDivisor = 12;
		private const int k_OrbitSteps = 255;
		private const float k_IdlePitchDegrees = 30f;
		private const float k_IdleYawOffsetDegrees = 90f;

		/// <summary>
		/// ENTITYNUM_BITS 10: expiry times sit above 1024.
		/// </summary>
		private const int k_ExpiryIndexBase = 1024;

		private const int k_EntityNumNone = 1023;
		private const int k_NoDrone = -1;
		/// <summary>
		/// Shared by all drone views, so a missing model is warned about only once until
		/// ResetStatics clears the flag.
		/// </summary>
		private static bool s_HasReportedMissingModel;

		private GameObject m_Model;
		private bool m_HasTriedModel;

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics()
		{
			s_HasReportedMissingModel = false;
		}

		public void Tick(in PlayerViewFrame frame)
		{
			if ((frame.state.eFlags & EntityFlags.EF_SEEKERDRONE) == 0u || frame.isHidden)
			{
				Hide();
				return;
			}

			EnsureModel(frame.entityNumber);
			if (m_Model == null)
			{
				return;
			}

			int serverTime = LocalViewer.ServerTimeMs;
			int enemyIndex = frame.state.genericEnemyIndex;
			// Server time divided by 12 ms is masked to values 0 to 255. For example, 1200 ms
			// gives 100, so the angle is 100 × 2π / 255, about 2.46 radians.
			float angle = (serverTime / k_OrbitTimeDivisor & k_OrbitSteps) * (Mathf.PI * 2f) / k_OrbitSteps;
            Vector3 orbitOrigin = OrbitPosition(frame.origin, angle, k_HeightUnits);
			Vector3 seekOrigin = orbitOrigin;
			if (enemyIndex > k_ExpiryIndexBase)
			{
				// The remaining time is divided as integers before the cast, then clamped to
				// 1..55. With 800 ms left the result is 10, so the drone sits 45 units lower at
				// height -5; with 4400 ms or more left it stays at the full height of 40.
				float sinkAmount = Mathf.Clamp((float)((enemyIndex - serverTime) / k_SinkTimeScale), 1f, k_SinkUnits);
                seekOrigin = OrbitPosition(frame.origin, angle, k_HeightUnits - (k_SinkUnits - sinkAmount));
            }

			// Uses orbitOrigin rather than seekOrigin, so sinking does not change where the drone
			// aims.
			Vector3 lookDirection = LookDirection(enemyIndex, orbitOrigin, angle);
			m_Model.transform.SetPositionAndRotation(seekOrigin, Quaternion.LookRotation(lookDirection));
			// Checking activeSelf skips redundant SetActive calls on every tick.
			if (!m_Model.activeSelf)
			{
				m_Model.SetActive(true);
			}
		}

		public void Dispose()
		{
			if (m_Model != null)
			{
				Object.Destroy(m_Model);
				m_Model = null;
			}
		}

		private static Vector3 OrbitPosition(Vector3 playerOrigin, float angle, float heightUnits)
		{
            float cos = Mathf.Cos(angle);
			float sin = Mathf.Sin(angle);
			float dx = cos * k_OrbitRadiusUnits;
			float dy = sin * k_OrbitRadiusUnits;
			// The bob uses the same cosine as the orbit, so the height varies by ±5 units once per
			// revolution.
			float dz = heightUnits + cos * k_OrbitBobUnits;
			return playerOrigin + Jk2Units.ToUnity(dx, dy, dz);
        }

		private static Vector3 LookDirection(int enemyIndex, Vector3 seekOrigin, float angle)
		{
			// Only indices that name an entity are looked up. -1, 1023 and expiry times above 1024
			// fall through to the idle look, as does a target with no known origin or one at the
			// drone's own position.
			if (enemyIndex != k_NoDrone
				&& enemyIndex != k_EntityNumNone
				&& enemyIndex <= k_ExpiryIndexBase
				&& PlayerPresentation.TryGetOrigin(enemyIndex, out Vector3 playerOrigin))
			{
				Vector3 delta = playerOrigin - seekOrigin;
				if (delta.sqrMagnitude > Mathf.Epsilon)
				{
					return delta.normalized;
				}
			}

			float pitch = Mathf.Sin(angle) * k_IdlePitchDegrees * Mathf.Deg2Rad;
			// Yaw leads the orbit angle by 90 degrees, along the circle's tangent, so the idle
			// drone looks in its direction of travel while its pitch swings by up to 30 degrees
			// with sin(angle).
			float yaw = angle + k_IdleYawOffsetDegrees * Mathf.Deg2Rad;
			float cosPitch = Mathf.Cos(pitch);
			return Jk2Units.ToUnity(Mathf.Cos(yaw) * cosPitch, Mathf.Sin(yaw) * cosPitch,
				-Mathf.Sin(pitch)).normalized;
		}

		private void EnsureModel(int entityNumber)
		{
			if (m_Model != null || m_HasTriedModel)
			{
				return;
			}

			// Set before loading, so this view does not retry a missing model on later ticks.
			m_HasTriedModel = true;
			GameObject template = ServiceLocator.Get<PrefabManager>()?.LoadPrefab<GameObject>(k_ModelKey);
			if (template == null)
			{
				if (!s_HasReportedMissingModel)
				{
					s_HasReportedMissingModel = true;
					Debug.LogWarning("[SeekerDroneView] Modell 'models/items/remote' fehlt - Sucher-Drohnen werden nicht gezeichnet.");
				}

				return;
			}

			m_Model = Object.Instantiate(template);
			m_Model.name = string.Format("SeekerDrone_{0}", entityNumber);
			PrefabTextureApplier.ApplyTextures(m_Model, k_ModelKey);
		}

		private void Hide()
		{
			// Checking activeSelf avoids redundant SetActive calls; without a model there is
			// nothing to hide.
			if (m_Model != null && m_Model.activeSelf)
			{
				m_Model.SetActive(false);
			}
		}
	}
}
