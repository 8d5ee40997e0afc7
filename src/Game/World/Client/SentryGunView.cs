using System.Diagnostics.CodeAnalysis;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.Game.World.Shared;
using Synotia.JediArena.Runtime.PrefabManagement;
using Synotia.JediArena.Runtime.TextureManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Client
{
	/**
	=====================
	SentryGunView

	Draws one sentry gun as its imported model with its turret swung to
	the carrier it targets, and keeps the server body the gun obstructs
	in step with its trajectory.

	The 'bone_hinge' bone is the turret's root; the '*flash02' tag marks
	the muzzle and fixes the yaw the turret rests at. A missing model is
	reported once; the body is kept without it.
	-------------------------
	JA: CG_Sentry in cg_ents.c
	=====================
	**/
	internal sealed class SentryGunView : IHoldableEntityView
	{
		const string k_ModelKey = "models/items/psgun";

		const string k_HingeBone = "bone_hinge";

		//JA: tag_flash in cg_ents.c
		const string k_MuzzleTag = "*flash02";

		const string k_MuzzleEffect = "turret/muzzle_flash";

		const int k_FireflagFiring = 1;
		const int k_FireflagDying = 2;

		//JA: (8.0f / 200.0f) * frameMs degrees in CG_Sentry in cg_ents.c
		const float k_IdleDegreesPerMs = 0.03f;

		//JA: MAX_DEGREE_SWITCH in cg_ents.c
		const float k_MaxDegreeSwitch = 90.0f;

		const float k_HalfWidth = 0.2032f;
		const float k_Height = 0.6096f;

		//JA: closer than that nothing is aimed at in CG_Sentry in cg_ents.c
		const float k_MinAimDistance = 0.001f;

		/// <summary>
		/// The box is centred horizontally on the trajectory base and rises from it: 0.4064 wide
		/// and 0.6096 tall.
		/// </summary>
		static readonly Vector3 s_Mins = new Vector3(-k_HalfWidth, 0.0f, -k_HalfWidth);
		static readonly Vector3 s_Maxs = new Vector3(k_HalfWidth, k_Height, k_HalfWidth);

		/// <summary>
		/// This flag is static and shared by all guns, so there is one warning in total until play
		/// mode restarts.
		/// </summary>
		private static bool s_HasReportedMissingModel;

		private readonly int m_EntityNumber;
		private readonly GameObject m_Model;
		private readonly Transform m_Hinge;
		private readonly Transform m_Muzzle;

		//JA: RestoreBoneOrient in cg_ents.c
		private readonly Quaternion m_HingeRest;

		private readonly float m_RestYaw;

		private WorldEntityState m_EntityState;
		private HoldableEntityState m_State;
		private Vector3 m_BodyOrigin;

		private float m_Yaw;
		private float m_Pitch;
		private int m_LastUpdateTime;
		private bool m_HasEntityState;
		private bool m_HasBody;

		/**
		=====================
		ResetStatics

		Clears the disclosure guard when play mode restarts.
		=====================
		**/
		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void ResetStatics()
		{
			s_HasReportedMissingModel = false;
		}

		/**
		=====================
		SentryGunView

		Instantiates the imported model and holds the bone and the tag at
		their rest pose. A missing model is reported once per session.
		-------------------------
		JA: CG_Sentry in cg_ents.c
		=====================
		**/
		[SuppressMessage("AppLogViolation", "APPLOG006:No Debug.Log methods",
			Justification = "The warning is the only trace of the missing asset; the run continues.")]
		public SentryGunView(int entityNumber, Transform root)
		{
			m_EntityNumber = entityNumber;

			PrefabManager prefabs = ServiceLocator.Get<PrefabManager>();
			GameObject prefab = prefabs?.LoadPrefab<GameObject>(k_ModelKey);

			// Without a model the view still keeps and moves the body. Update and PlayMuzzleFlash
			// skip all model work.
			if (prefab == null) {
				if (!s_HasReportedMissingModel) {
					s_HasReportedMissingModel = true;
					Debug.LogWarning($"[{nameof(SentryGunView)}] Modell '{k_ModelKey}' fehlt - Geschuetze "
						+ "werden nicht gezeichnet.");
				}

				return;
			}

			m_Model = Object.Instantiate(prefab, root);
			m_Model.name = $"sentryGun_{entityNumber}";
			// The model stays inactive until Update has given it a pose and activates it.
			m_Model.SetActive(false);

			PrefabTextureApplier.ApplyTextures(m_Model, k_ModelKey);

			Transform[] transforms = m_Model.GetComponentsInChildren<Transform>(true);
			m_Hinge = FindByName(transforms, k_HingeBone);
			m_Muzzle = FindByName(transforms, k_MuzzleTag);

			// Without the hinge, TurnTurret never runs, so the rest values below are never read.
			if (m_Hinge == null) {
				return;
			}

			//The hinge's rest rotation relative to the model
			Quaternion parent = Quaternion.Inverse(m_Model.transform.rotation);
			m_HingeRest = parent * m_Hinge.rotation;

			if (m_Muzzle != null) {
				// The muzzle offset is taken in model space. A muzzle along the model's +x gives a
				// rest yaw of 90°; without a muzzle it stays 0.
				Vector3 local = parent * (m_Muzzle.position - m_Hinge.position);

				m_RestYaw = Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg;
			}
		}

		/**
		=====================
		SetEntityState

		Keeps the trajectory the orient sits on and registers the server
		body the holdable obstructs.
		-------------------------
		JA: CG_SetHoldableState in cg_ents.c
		=====================
		**/
		public void SetEntityState(in WorldEntityState state)
		{
			m_EntityState = state;
			m_HasEntityState = true;

			WorldEntityBodies bodies = WorldEntityBodies.Current;

			if (bodies == null) {
				return;
			}

			//The body is registered at the first trajectory base and moved relative to it
			if (!m_HasBody) {
				// The body is bound once at the first trajectory base. Update passes later
				// positions as offsets from this origin.
				m_BodyOrigin = state.pos.trBase;
				bodies.Bind(m_EntityNumber, -1, -1, m_BodyOrigin, s_Mins, s_Maxs, needsCollider: true);
				m_HasBody = true;
			}

			// Solidity follows every entity state, not just the first.
			bodies.SetSolid(m_EntityNumber, state.Has(WorldEntityStateFlags.Solid));
		}

		/**
		=====================
		SetHoldableState

		Keeps the frame the firing flag arrived in and announces a new
		firing on its leading edge.
		-------------------------
		JA: CG_HoldableSnapshot in cg_ents.c
		=====================
		**/
		public void SetHoldableState(in HoldableEntityState state)
		{
			// The new flag is compared with the previous state before that state is overwritten. A
			// flag that stays at firing plays no further flash. The default previous flag is 0, so
			// a first state that is already firing flashes.
			bool startedFiring = state.fireflag == k_FireflagFiring
				&& m_State.fireflag != k_FireflagFiring;

			m_State = state;

			if (startedFiring) {
				PlayMuzzleFlash();
			}
		}

		/**
		=====================
		Update

		Moves the body and the model along the trajectory and swings the
		turret in the same frame.
		-------------------------
		JA: CG_Sentry in cg_ents.c
		=====================
		**/
		public void Update(int serverTime)
		{
			int frameMs = Mathf.Max(serverTime - m_LastUpdateTime, 0);
			m_LastUpdateTime = serverTime;

			if (!m_HasEntityState) {
				return;
			}

			Vector3 origin = m_EntityState.pos.EvaluateTrajectory(serverTime);

			if (m_HasBody && WorldEntityBodies.Current != null) {
				// The body only translates; its rotation offset is always zero.
				WorldEntityBodies.Current.SetPose(m_EntityNumber, origin - m_BodyOrigin, Vector3.zero);
			}

			if (m_Model == null) {
				return;
			}

			Vector3 rotation = m_EntityState.Has(WorldEntityStateFlags.HasApos)
				? m_EntityState.apos.EvaluateTrajectory(serverTime)
				: Vector3.zero;

			m_Model.transform.SetPositionAndRotation(origin, WorldMath.ToUnityRotation(rotation));
			// NoDraw only hides the model. The body still moves and the turret still swings.
			m_Model.SetActive(!m_EntityState.Has(WorldEntityStateFlags.NoDraw));

			//A dying gun no longer turns
			if (m_Hinge != null && m_State.fireflag != k_FireflagDying) {
				TurnTurret(origin, frameMs);
			}
		}

		/**
		=====================
		Dispose

		Destroys the model and erases the body.
		-------------------------
		JA: CG_ResetHoldables in cg_ents.c
		=====================
		**/
		public void Dispose()
		{
			if (m_Model != null) {
				Object.Destroy(m_Model);
			}

			if (m_HasBody && WorldEntityBodies.Current != null) {
				WorldEntityBodies.Current.SetSolid(m_EntityNumber, false);
			}
		}

		/**
		=====================
		TurnTurret

		Toward the carrier bolt2 names, or on with the idle sweep when there
		is none.
		-------------------------
		JA: CG_Sentry in cg_ents.c
		=====================
		**/
		private void TurnTurret(Vector3 origin, int frameMs)
		{
			// The idle sweep runs at 0.03° per ms: a 50 ms frame adds 1.5°, and a full turn takes
			// 12 s.
			float wantedYaw = m_Yaw + frameMs * k_IdleDegreesPerMs;
			float wantedPitch = 0.0f;

			// A bolt2 of 1023, or a carrier with no known origin, keeps the idle sweep and a level
			// pitch.
			if (m_State.bolt2 != Jk2Constants.ENTITYNUM_NONE
				&& PlayerPresentation.TryGetOrigin(m_State.bolt2, out Vector3 target)) {
				//JA: VectorSubtract(cent->lerpOrigin, origin, diff); in cg_ents.c
				Vector3 difference = Quaternion.Inverse(m_Model.transform.rotation) * (target - origin);
				float horizontal = Mathf.Sqrt(difference.x * difference.x + difference.z * difference.z);

				// A target almost straight above or below gives no usable heading, so the idle
				// values stay.
				if (horizontal > k_MinAimDistance) {
					wantedYaw = Mathf.Atan2(difference.x, difference.z) * Mathf.Rad2Deg;
					// The sign is negated because Unity's positive x rotation tilts +z downward. A
					// target 1 up and 1 away gives -45°.
					wantedPitch = -Mathf.Atan2(difference.y, horizontal) * Mathf.Rad2Deg;
				}
			}

			//JA: M_DegreeMove(trace->angles[YAW], t_diff, MAX_DEGREE_SWITCH, &trace->angles[YAW]) in cg_ents.c
			m_Yaw = Mathf.MoveTowardsAngle(m_Yaw, wantedYaw, k_MaxDegreeSwitch);
			m_Pitch = Mathf.MoveTowardsAngle(m_Pitch, wantedPitch, k_MaxDegreeSwitch);

			// The rightmost factor first takes the rest yaw out of the hinge. m_Yaw then measures
			// the muzzle heading in model space.
			Quaternion swing = Quaternion.Euler(0.0f, m_Yaw, 0.0f) * Quaternion.Euler(m_Pitch, 0.0f, 0.0f)
				* Quaternion.Euler(0.0f, -m_RestYaw, 0.0f);

			m_Hinge.rotation = m_Model.transform.rotation * swing * m_HingeRest;
		}

		/**
		=====================
		PlayMuzzleFlash

		Plays the flash at the '*flash02' tag under the gun's current
		orientation.
		-------------------------
		JA: CG_PlaySentryMuzzleFlash in cg_ents.c
		=====================
		**/
		private void PlayMuzzleFlash()
		{
			EffectFactory effects = ServiceLocator.Get<EffectFactory>();

			// With no model there is no flash, even on a new firing.
			if (effects == null || m_Model == null) {
				return;
			}

			// Without the muzzle tag the flash falls back to the model root.
			Transform tag = m_Muzzle != null ? m_Muzzle : m_Model.transform;
			Vector3 direction = m_Model.transform.rotation * Quaternion.Euler(m_Pitch, m_Yaw, 0.0f) * Vector3.forward;

			effects.PlayEffect(k_MuzzleEffect, tag.position, direction);
		}

		/**
		=====================
		FindByName

		Finds a transform by its name, if any.
		=====================
		**/
		private static Transform FindByName(Transform[] transforms, string name)
		{
			for (int i = 0; i < transforms.Length; ++i) {
				if (transforms[i].name == name) {
					return transforms[i];
				}
			}

			return null;
		}

		void IHoldableEntityView.SetEntityState(in WorldEntityState state)
			=> SetEntityState(state);

		void IHoldableEntityView.SetHoldableState(in HoldableEntityState state)
			=> SetHoldableState(state);
	}
}
