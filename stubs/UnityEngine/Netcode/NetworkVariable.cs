// Stand-in for the networking library: NetworkVariable, a value written on the server and replicated to the clients.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkVariableBase
    {
        internal NetworkBehaviour m_Behaviour;
        internal bool m_Dirty;

        internal abstract void Write(BinaryWriter writer);
        /// <summary>Takes a value from the server; <paramref name="notify"/> raises OnValueChanged when it differs.</summary>
        internal abstract void Read(BinaryReader reader, bool notify);
    }

    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        /// <summary>Raised on the server when the value is set, and on the clients when a new value arrives.</summary>
        public OnValueChangedDelegate OnValueChanged;

        T m_Value;

        public NetworkVariable(T value = default) { m_Value = value; }

        public T Value
        {
            get => m_Value;
            set
            {
                // Only the server writes once the object is spawned; before that any side sets the initial value.
                var behaviour = m_Behaviour;
                if (behaviour != null && behaviour.IsSpawned && !behaviour.IsServer)
                {
                    Debug.LogError($"[Netcode] Client is not allowed to write to this NetworkVariable<{typeof(T).Name}> of {behaviour.GetType().Name}.");
                    return;
                }
                if (EqualityComparer<T>.Default.Equals(m_Value, value))
                    return;
                T previous = m_Value;
                m_Value = value;
                m_Dirty = true;
                OnValueChanged?.Invoke(previous, value);
            }
        }

        internal override void Write(BinaryWriter writer) => NetCodec.Write(writer, typeof(T), m_Value, false);

        internal override void Read(BinaryReader reader, bool notify)
        {
            T previous = m_Value;
            m_Value = (T)NetCodec.Read(reader, typeof(T), false);
            if (notify && !EqualityComparer<T>.Default.Equals(previous, m_Value))
                OnValueChanged?.Invoke(previous, m_Value);
        }
    }
}
