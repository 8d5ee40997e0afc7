using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Effects;
using Synotia.JediArena.Runtime.Game.World.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Client
{
	/**
	=====================
	PortableShieldView

	Draws one placed portable shield and delivers the body the holdable
	obstructs. Disposing the view erases its body.

	The shield has no world model: it is a scrolling two-layer quad JA
	writes as immediate geometry.
	-------------------------
	JA: CG_PortableShield in cg_ents.c
	JA: CG_PortableShieldingQuad in cg_ents.c
	=====================
	**/
	internal sealed class PortableShieldView : IHoldableEntityView
	{
		const string k_BlueTexture = "gfx/effects/mp_b_forcefield";
		const string k_RedTexture = "gfx/effects/mp_r_forcefield";
		const string k_DamageSuffix = "_d";

		const int k_Layers = 2;

		const float k_MillisecondsToSeconds = 0.001f;

		//JA: flicker_model_value in cg_ents.c
		const float k_WaveBase = 0.65f;
		const float k_WaveAmplitude = 0.35f;
		const float k_WaveFrequency = 0.2f;

		//JA: s0/t0 speeds in CG_PortableShieldingQuad in cg_ents.c
		static readonly Vector2 s_FirstScroll = new Vector2(-1.0f, 2.0f);
		static readonly Vector2 s_SecondScroll = new Vector2(2.0f, 1.0f);

		private readonly int m_EntityNumber;
		private WorldEntityState m_EntityState;
		private HoldableEntityState m_State;
		private DynamicQuadMesh m_NormalMesh;
		private DynamicQuadMesh m_DamageMesh;
		private bool m_HasEntityState;
		private bool m_HasBody;

		/**
		=====================
		PortableShieldView

		Sets the fields.
		-------------------------
		JA: CG_PortableShield in cg_ents.c
		=====================
		**/
		public PortableShieldView(int entityNumber)
		{
			m_EntityNumber = entityNumber;
		}

		/**
		=====================
		SetEntityState

		Keeps the frame the server moves the shield in and follows its
		solidity.
		-------------------------
		JA: CG_PortableShield in cg_ents.c
		=====================
		**/
		public void SetEntityState(in WorldEntityState state)
		{
			m_EntityState = state;
			m_HasEntityState = true;
			UpdateBody();
		}

		/**
		=====================
		SetHoldableState

		Keeps the frame the team and the struck flag arrived in.
		-------------------------
		JA: CG_HoldableSnapshot in cg_ents.c
		=====================
		**/
		public void SetHoldableState(in HoldableEntityState state)
		{
			m_State = state;

			UpdateBody();
		}

		/**
		=====================
		Update

		Draws the stored frame and shows the layer the struck flag picks.
		-------------------------
		JA: CG_PortableShield in cg_ents.c
		=====================
		**/
		public void Update(int serverTime)
		{
			//JA: if (es->time2) in CG_PortableShield in cg_ents.c
			//JA: !(es->eFlags & EF_NODRAW) in CG_PortableShield in cg_ents.c
			bool visible = m_HasEntityState && m_State.time2 != 0
				&& !m_EntityState.Has(WorldEntityStateFlags.NoDraw);

			// Any non-zero trickedentindex selects the damage geometry instead of the normal one.
			bool struck = m_State.trickedentindex != 0;

			if (visible) {
				EnsureMeshes();
				// Server time in milliseconds becomes seconds for the wave and the scroll: 12345
				// ms gives 12.345 s.
				Draw(struck ? m_DamageMesh : m_NormalMesh, serverTime * k_MillisecondsToSeconds);
			}

			// Both meshes are applied every frame, so at most one is shown and a hidden shield
			// shows neither. Before the first visible frame both are null and nothing happens.
			m_NormalMesh?.Apply(visible && !struck);
			m_DamageMesh?.Apply(visible && struck);
		}

		/**
		=====================
		Dispose

		Releases the geometry and erases the body.
		-------------------------
		JA: CG_ResetHoldables in cg_ents.c
		=====================
		**/
		public void Dispose()
		{
			m_NormalMesh?.Dispose();
			m_DamageMesh?.Dispose();
			m_NormalMesh = null;
			m_DamageMesh = null;

			// Disposal only clears the solidity of a body this view bound itself.
			if (m_HasBody && WorldEntityBodies.Current != null) {
				WorldEntityBodies.Current.SetSolid(m_EntityNumber, false);
			}
		}

		/**
		=====================
		UpdateBody

		Binds the body the shield obstructs once both the shield's own
		trajectory and the placement instant are known, and follows its
		solidity.
		=====================
		**/
		private void UpdateBody()
		{
			WorldEntityBodies bodies = WorldEntityBodies.Current;

			// UpdateBody waits for both preconditions. Both setters call it, so whichever state
			// arrives last binds the body.
			if (bodies == null || !m_HasEntityState || m_State.time2 == 0) {
				return;
			}

			// The box comes from time2 and trBase only once. Later changes to either value neither
			// move nor resize the body.
			if (!m_HasBody) {
				PortableShield.GetBox(m_State.time2, m_EntityState.pos.trBase, out Vector3 position,
					out Vector3 mins, out Vector3 maxs);

				bodies.Bind(m_EntityNumber, -1, -1, position, mins, maxs, needsCollider: true);
				m_HasBody = true;
			}

			bodies.SetSolid(m_EntityNumber,
				m_EntityState.Has(WorldEntityStateFlags.Solid));
		}

		/**
		=====================
		EnsureMeshes

		Builds the normal and the damage geometry in the placer's team
		colour the first time the shield is drawn.
		=====================
		**/
		private void EnsureMeshes()
		{
			// Both meshes are built together, so a non-null normal mesh means the damage mesh
			// exists too.
			if (m_NormalMesh != null) {
				return;
			}

			EffectFactory effects = ServiceLocator.Get<EffectFactory>();
			// Only otherEntityNum2 == 1 picks red; every other value picks blue. The colour is
			// fixed at the first draw and does not follow later states.
			string texture = m_State.otherEntityNum2 == 1 ? k_RedTexture : k_BlueTexture;

			m_NormalMesh = new DynamicQuadMesh($"PortableShield_{m_EntityNumber}",
				k_Layers,
				effects.GetMaterial(texture, useAlphaBlend: false));

			//JA: shield_specialshader_cache in g_holdable.c
			m_DamageMesh = new DynamicQuadMesh($"PortableShieldDamage_{m_EntityNumber}",
				k_Layers,
				effects.GetMaterial(texture + k_DamageSuffix, useAlphaBlend: false));
		}

		/**
		=====================
		Draw

		Re-primitives both layers from the supplied quad with their
		scrolling texture coordinates and pulsing colours.
		-------------------------
		JA: CG_PortableShieldingQuad in cg_ents.c
		=====================
		**/
		private void Draw(DynamicQuadMesh mesh, float seconds)
		{
			PortableShield.GetQuad(m_State.time2, m_EntityState.pos.trBase, out Vector3 a, out Vector3 b,
				out Vector3 c, out Vector3 d);

			//JA: flicker_model_value in cg_ents.c
			//JA: colors[0] = colors[1] = colors[2] = *((unsigned char*)&flicker); in cg_ents.c
			byte gray = (byte)(Mathf.Clamp01(k_WaveBase
				+ k_WaveAmplitude * Mathf.Sin(seconds * k_WaveFrequency * Mathf.PI * 2.0f))
				* 255.0f);

			// The first layer pulses in gray. The second always stays opaque white.
			SetLayer(mesh, 0, a, b, c, d, new Color32(gray, gray, gray, 255), s_FirstScroll * seconds);
			SetLayer(mesh, 1, a, b, c, d, new Color32(255, 255, 255, 255), s_SecondScroll * seconds);
		}

		/**
		=====================
		SetLayer

		Writes one scrolled layer. Only the fractional part of the scroll
		is kept, so the coordinates stay small; the scrolled span stays one.
		-------------------------
		JA: CG_PortableShieldingQuad in cg_ents.c
		=====================
		**/
		private static void SetLayer(DynamicQuadMesh mesh, int layer, Vector3 a, Vector3 b, Vector3 c, Vector3 d,
			Color32 color, Vector2 scroll)
		{
			// Floor keeps each offset within 0..1, also for the negative scroll. Example: (-1, 2)
			// * 2.3 s = (-2.3, 4.6) gives the offset (0.7, 0.6).
			Vector2 offset = new Vector2(scroll.x - Mathf.Floor(scroll.x),
				scroll.y - Mathf.Floor(scroll.y));

			mesh.SetQuad(layer, a, b, c, d, color);
			// The corners a, b, c and d get (1,0), (0,0), (0,1) and (1,1), each shifted by the
			// same offset.
			mesh.SetUvs(layer, offset + new Vector2(1.0f, 0.0f), offset, offset + new Vector2(0.0f, 1.0f),
				offset + new Vector2(1.0f, 1.0f));
		}

		void IHoldableEntityView.SetEntityState(in WorldEntityState state)
			=> SetEntityState(state);

		void IHoldableEntityView.SetHoldableState(in HoldableEntityState state)
			=> SetHoldableState(state);
	}
}
