using System.Collections.Generic;
using Synotia.JediArena.Runtime.Game.World.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Client
{
	/**
	=====================
	HoldableEntitiesView

	Creates and feeds view objects for the holdable entities the server
	classifies.

	Views are created when a holdable's state first arrives and stay
	until the holdable is removed.
	-------------------------
	JA: CG_HoldableSnapshot in cg_ents.c
	=====================
	**/
	internal sealed class HoldableEntitiesView
	{
		private readonly WorldEntitiesPresenter m_Presenter;
		private readonly Transform m_Root;
		private readonly Dictionary<int, IHoldableEntityView> m_Views = new();
		private readonly List<IHoldableEntityView> m_Updating = new();

		/**
		=====================
		HoldableEntitiesView

		Sets the fields.
		-------------------------
		JA: CG_HoldableSnapshot in cg_ents.c
		=====================
		**/
		public HoldableEntitiesView(WorldEntitiesPresenter presenter, Transform root)
		{
			m_Presenter = presenter;
			m_Root = root;
		}

		/**
		=====================
		ApplyHoldableState

		Creates the view of a new holdable, hands it the entity state that
		is already known and passes it the holdable state.
		-------------------------
		JA: CG_SetHoldableSnapshot in cg_ents.c
		=====================
		**/
		public void ApplyHoldableState(in HoldableEntityState state)
		{
			// States that arrive before the presenter is ready are dropped, not queued. Such a
			// holdable gets its view only when a later holdable state comes in.
			if (!m_Presenter.IsReady) {
				return;
			}

			// The entity number is the key in both collections, so at most one view exists per
			// holdable.
			if (!m_Views.TryGetValue(state.entityNumber, out IHoldableEntityView view)) {
				view = CreateView(state);

				// Kinds without a view are never recorded, so every later state for them runs
				// CreateView again and ends here.
				if (view == null) {
					return;
				}

				m_Views.Add(state.entityNumber, view);
				m_Updating.Add(view);

				// The entity state can arrive before the holdable state. OnEntityState ignores
				// numbers that have no view, so the presenter's stored copy is replayed once here.
				if (m_Presenter.TryGetState(state.entityNumber, out WorldEntityState entity)) {
					view.SetEntityState(entity);
				}
			}

			// This runs for new and existing views alike. A new view always gets its entity state
			// first.
			view.SetHoldableState(state);
		}

		/**
		=====================
		OnEntityState

		Gives the holdable's view its trajectory and its solidity again.
		-------------------------
		JA: CG_SetNextSnap in cg_ents.c
		=====================
		**/
		public void OnEntityState(in WorldEntityState state)
		{
			if (m_Views.TryGetValue(state.entityNumber, out IHoldableEntityView view)) {
				view.SetEntityState(state);
			}
		}

		/**
		=====================
		Remove

		Disposes and forgets one holdable.
		-------------------------
		JA: CG_ResetHoldables in cg_ents.c
		=====================
		**/
		public void Remove(int entityNumber)
		{
			if (m_Views.Remove(entityNumber, out IHoldableEntityView view)) {
				// m_Updating and m_Views hold the same views. The view leaves both before
				// disposal, so Update never drives a disposed view.
				m_Updating.Remove(view);
				view.Dispose();
			}
		}

		/**
		=====================
		Clear

		Disposes and forgets every holdable.
		-------------------------
		JA: CG_ResetHoldables in cg_ents.c
		=====================
		**/
		public void Clear()
		{
			// Every view is in m_Updating exactly once, so walking the list disposes each view a
			// single time.
			for (int i = 0; i < m_Updating.Count; ++i) {
				m_Updating[i].Dispose();
			}

			m_Updating.Clear();
			m_Views.Clear();
		}

		/**
		=====================
		Update

		Interpolates and draws every holdable.
		-------------------------
		JA: CG_AddHoldables in cg_ents.c
		=====================
		**/
		public void Update(int serverTime)
		{
			// Views update in the order they were created.
			for (int i = 0; i < m_Updating.Count; ++i) {
				m_Updating[i].Update(serverTime);
			}
		}

		/**
		=====================
		CreateView

		Creates the view of a holdable's kind. Kinds the feature renders
		nothing for return null.
		-------------------------
		JA: CG_PortableShield in cg_ents.c
		JA: CG_Sentry in cg_ents.c
		=====================
		**/
		private IHoldableEntityView CreateView(in HoldableEntityState state)
		{
			switch (state.kind) {
			case HoldableEntityKind.Shield:
				return new PortableShieldView(state.entityNumber);
			case HoldableEntityKind.Sentry:
				return new SentryGunView(state.entityNumber, m_Root);
			default:
				return null;
			}
		}
	}
}
