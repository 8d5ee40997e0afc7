using System;
using Synotia.JediArena.Runtime.Game.Characters.Client;
using Synotia.JediArena.Runtime.Game.Networked;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The match as the game application reads it: the networked game state on this object, the
    /// local player's character and whether the game menu is open.
    /// </summary>
    public class GameModel : Model<GameApplication>
    {
        NetworkedGameState m_NetworkedGameState;
        ClientPlayerCharacter m_PlayerCharacter;

        /// <summary>Sits on this model's object, so it is there before any controller wakes.</summary>
        public NetworkedGameState NetworkedGameState => m_NetworkedGameState != null
            ? m_NetworkedGameState
            : m_NetworkedGameState = GetComponent<NetworkedGameState>();

        /// <summary>The local player's character while it is spawned; null otherwise.</summary>
        public ClientPlayerCharacter PlayerCharacter
        {
            get => m_PlayerCharacter;
            set
            {
                if (m_PlayerCharacter == value)
                    return;
                m_PlayerCharacter = value;
                OnPlayerCharacterChanged?.Invoke(value);
            }
        }

        public bool MenuVisible { get; set; }

        public string CurrentMapName => NetworkedGameState.currentMapName.Value.ToString();

        public event Action<ClientPlayerCharacter> OnPlayerCharacterChanged;
    }
}
