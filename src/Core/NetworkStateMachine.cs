/*
 * A base class for networked behaviours that run one state at a time. InitializeStates gives each
 * state a typed reference back to the concrete machine and records the starting state without
 * calling its Enter. ChangeState then calls Exit on the current state and Enter on the next. The
 * event manager is created on first access.
 */
using System.Collections.Generic;
using Unity.Netcode;

namespace Synotia.JediArena.Runtime.Core
{
    public abstract class NetworkStateMachine<TState, TSelf> : NetworkBehaviour
        where TState : State<TSelf>
        where TSelf : NetworkStateMachine<TState, TSelf>
    {
        protected TState m_CurrentState;

        private EventManager m_EventManager;
        public EventManager EventManager => m_EventManager ??= new EventManager();

        protected void InitializeStates(IEnumerable<TState> states, TState initialState)
        {
            foreach (var state in states)
                state.Manager = (TSelf)this;
            m_CurrentState = initialState;
        }

        public void ChangeState(TState nextState)
        {
            if (m_CurrentState != null)
                m_CurrentState.Exit();

            m_CurrentState = nextState;
            m_CurrentState.Enter();
        }
    }
}
