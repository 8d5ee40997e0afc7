/*
 * Keeps one character's replicated state (name, skin, saber, team, vitals, score, duel record,
 * spectating target and ping) in Unity Netcode NetworkVariables. Server-only setters write the
 * variables, and change callbacks, subscribed in OnNetworkSpawn and removed in OnNetworkDespawn,
 * re-raise each change as a plain C# event with converted types. Name and skin are also raised
 * once at spawn, and NotifyCurrentState replays vitals and score on demand, so listeners can pick
 * up values that were set before they subscribed. Ping is replicated but has no event.
 */
using System;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Networked
{
    public class NetworkedCharacterState : NetworkBehaviour
    {
        private const int k_DefaultHealth = 100;
        public const int k_NoSpectatorClient = -1;

        /// <summary>
        /// Spectator status is derived only from the team id, so SetTeam(3) makes a character a
        /// spectator and any other team id clears it.
        /// </summary>
        public bool IsSpectator => m_TeamId.Value == 3;
        public int SpectatorClient => m_SpectatorClient.Value;
        /// <summary>
        /// Any non-negative client index counts as following; the initial value -1, equal to
        /// k_NoSpectatorClient, means not following.
        /// </summary>
        public bool IsFollowing => m_SpectatorClient.Value >= 0;
        public int Wins => m_Wins.Value;
        public int Losses => m_Losses.Value;

        public event Action<uint> OnTeamChanged;
        public event Action<int> OnSpectatorClientChanged;
        public event Action<int, int> OnDuelRecordChanged;

        public string CharacterName => m_CharacterName.Value.ToString();
        public string CurrentSkinName => m_CurrentSkinName.Value.ToString();
        public bool IsAlive => m_IsAlive.Value;
        public int Health => m_Health.Value;
        public int Armor => m_Armor.Value;
        public uint TeamId => m_TeamId.Value;
        public int Kills => m_Kills.Value;
        public int Deaths => m_Deaths.Value;
        public ushort Ping => m_Ping.Value;

        public event Action<int> OnHealthChanged;
        public event Action<int> OnArmorChanged;
        public event Action OnCharacterDied;
        public event Action OnCharacterRespawned;
        public event Action<int> OnKillsChanged;
        public event Action<int> OnDeathsChanged;
        public event Action<bool> OnIsAliveChanged;
        public event Action<string> OnCharacterNameChanged;
        public event Action<string> OnSkinChanged;
        public event Action<SaberColor> OnSaberColorChanged;
        public SaberColor SaberColor => (SaberColor) m_SaberColor.Value;
        public event Action<int> OnSaberHiltChanged;
        public int SaberHilt => m_SaberHilt.Value;

        public override void OnNetworkSpawn()
        {
            base.OnNetworkSpawn();

            m_CharacterName.OnValueChanged += OnCharacterNameValueChanged;
            m_CurrentSkinName.OnValueChanged += OnSkinNameValueChanged;
            m_SaberColor.OnValueChanged += OnSaberColorValueChanged;
            m_SaberHilt.OnValueChanged += OnSaberHiltValueChanged;
            m_TeamId.OnValueChanged += OnTeamValueChanged;
            m_SpectatorClient.OnValueChanged += OnSpectatorClientValueChanged;
            m_Wins.OnValueChanged += OnDuelRecordValueChanged;
            m_Losses.OnValueChanged += OnDuelRecordValueChanged;
            m_Health.OnValueChanged += OnHealthValueChanged;
            m_Armor.OnValueChanged += OnArmorValueChanged;
            m_IsAlive.OnValueChanged += OnIsAliveValueChanged;
            m_Kills.OnValueChanged += OnKillsValueChanged;
            m_Deaths.OnValueChanged += OnDeathsValueChanged;

            // Change callbacks do not fire for a value already present when the object spawns, so
            // the current name and skin are pushed here; an empty string is treated as not yet set
            // and skipped.
            if (!string.IsNullOrEmpty(CharacterName))
            {
                OnCharacterNameChanged?.Invoke(CharacterName);
            }

            if (!string.IsNullOrEmpty(CurrentSkinName))
            {
                OnSkinChanged?.Invoke(CurrentSkinName);
            }
        }

        public override void OnNetworkDespawn()
        {
            base.OnNetworkDespawn();

            m_CharacterName.OnValueChanged -= OnCharacterNameValueChanged;
            m_CurrentSkinName.OnValueChanged -= OnSkinNameValueChanged;
            m_SaberColor.OnValueChanged -= OnSaberColorValueChanged;
            m_SaberHilt.OnValueChanged -= OnSaberHiltValueChanged;
            m_TeamId.OnValueChanged -= OnTeamValueChanged;
            m_SpectatorClient.OnValueChanged -= OnSpectatorClientValueChanged;
            m_Wins.OnValueChanged -= OnDuelRecordValueChanged;
            m_Losses.OnValueChanged -= OnDuelRecordValueChanged;
            m_Health.OnValueChanged -= OnHealthValueChanged;
            m_Armor.OnValueChanged -= OnArmorValueChanged;
            m_IsAlive.OnValueChanged -= OnIsAliveValueChanged;
            m_Kills.OnValueChanged -= OnKillsValueChanged;
            m_Deaths.OnValueChanged -= OnDeathsValueChanged;
        }

        /// <summary>
        /// Replays health, armor, kills, deaths and alive state to current listeners. It raises
        /// OnIsAliveChanged but not OnCharacterDied or OnCharacterRespawned, and leaves out name,
        /// skin, team, saber and duel record.
        /// </summary>
        public void NotifyCurrentState()
        {
            OnHealthChanged?.Invoke(Health);
            OnArmorChanged?.Invoke(Armor);
            OnKillsChanged?.Invoke(Kills);
            OnDeathsChanged?.Invoke(Deaths);
            OnIsAliveChanged?.Invoke(IsAlive);
        }

        public void SetCharacterName(string characterName)
        {
            // On a non-server instance the call is silently ignored rather than sent anywhere;
            // every setter below uses the same guard.
            if (!IsServer)
            {
                return;
            }

            m_CharacterName.Value = new FixedString64Bytes(characterName);
        }

        public void SetCurrentSkinName(string skinName)
        {
            if (!IsServer)
            {
                return;
            }

            m_CurrentSkinName.Value = new FixedString128Bytes(skinName);
        }

        public void SetTeam(uint teamId)
        {
            if (!IsServer)
            {
                return;
            }

            m_TeamId.Value = teamId;
        }

        public void SetVitals(int health, int armor)
        {
            if (!IsServer)
            {
                return;
            }

            // Negative input is floored at zero with no upper bound, e.g. SetVitals(-20, 5) stores
            // health 0 and armor 5. Reaching zero health does not change IsAlive; that needs a
            // separate SetIsAlive call.
            m_Health.Value = Mathf.Max(0, health);
            m_Armor.Value = Mathf.Max(0, armor);
        }

        public void SetIsAlive(bool isAlive)
        {
            if (!IsServer)
            {
                return;
            }

            m_IsAlive.Value = isAlive;
        }

        public void AddKills(int delta)
        {
            if (!IsServer)
            {
                return;
            }

            // The delta is added unchecked, so a negative delta lowers the kill count and can take
            // it below zero.
            m_Kills.Value += delta;
        }

        public void AddDeath()
        {
            if (!IsServer)
            {
                return;
            }

            m_Deaths.Value++;
        }

        public void ResetScore()
        {
            if (!IsServer)
            {
                return;
            }

            // Only kills and deaths are cleared; wins and losses are untouched and change only
            // through SetSession.
            m_Kills.Value = 0;
            m_Deaths.Value = 0;
        }

        internal void UpdatePing(ushort pingMs)
        {
            if (!IsServer)
            {
                return;
            }

            m_Ping.Value = pingMs;
        }

        void OnCharacterNameValueChanged(FixedString64Bytes previous, FixedString64Bytes current)
        {
            // The fixed-size string is converted to a managed string before listeners see it.
            OnCharacterNameChanged?.Invoke(current.ToString());
        }

        public void SetSaberColor(int saberColor)
        {
            if (!IsServer)
            {
                return;
            }

            // A value from SABER_RED through SABER_PURPLE is kept, and anything else, e.g. -1,
            // becomes NUM_SABER_COLORS, the same value the variable starts with. Listeners
            // therefore have to handle NUM_SABER_COLORS as a possible color.
            var clampedColor = saberColor >= (int)SaberColor.SABER_RED && saberColor <= (int)SaberColor.SABER_PURPLE
                ? saberColor
                : (int)SaberColor.NUM_SABER_COLORS;
            
            m_SaberColor.Value = (byte)clampedColor;
        }

        void OnSaberColorValueChanged(byte previous, byte current)
        {
            OnSaberColorChanged?.Invoke((SaberColor)current);
        }

        public void SetSaberHilt(int saberHilt)
        {
            if (IsServer)
            {
                // Clamped to the byte range before the cast so it cannot wrap, e.g. 300 is stored
                // as 255 and -4 as 0.
                m_SaberHilt.Value = (byte)Mathf.Clamp(saberHilt, 0, 255);
            }
        }

        void OnSaberHiltValueChanged(byte previous, byte current)
        {
            OnSaberHiltChanged?.Invoke(current);
        }

        public void SetSession(int spectatorClient, int wins, int losses)
        {
            if (!IsServer)
            {
                return;
            }

            // The three variables are written one at a time, and each one whose value actually
            // changes raises its own callback. Changing both wins and losses can therefore raise
            // OnDuelRecordChanged twice.
            m_SpectatorClient.Value = spectatorClient;
            m_Wins.Value = wins;
            m_Losses.Value = losses;
        }

        void OnTeamValueChanged(uint previous, uint current)
        {
            OnTeamChanged?.Invoke(current);
        }

        void OnSpectatorClientValueChanged(int previous, int current)
        {
            OnSpectatorClientChanged?.Invoke(current);
        }

        void OnDuelRecordValueChanged(int previous, int current)
        {
            // Ignores the callback arguments and reads both properties, so listeners always get
            // the full wins and losses pair whichever of the two variables changed.
            OnDuelRecordChanged?.Invoke(Wins, Losses);
        }

        void OnSkinNameValueChanged(FixedString128Bytes previous, FixedString128Bytes current)
        {
            OnSkinChanged?.Invoke(current.ToString());
        }

        void OnHealthValueChanged(int previous, int current)
        {
            OnHealthChanged?.Invoke(current);
        }

        void OnArmorValueChanged(int previous, int current)
        {
            OnArmorChanged?.Invoke(current);
        }

        void OnIsAliveValueChanged(bool previous, bool current)
        {
            // OnIsAliveChanged is raised first, then OnCharacterRespawned when the character
            // becomes alive or OnCharacterDied when it dies.
            OnIsAliveChanged?.Invoke(current);

            if (current)
            {
                OnCharacterRespawned?.Invoke();
            }
            else
            {
                OnCharacterDied?.Invoke();
            }
        }

        void OnKillsValueChanged(int previous, int current)
        {
            OnKillsChanged?.Invoke(current);
        }

        void OnDeathsValueChanged(int previous, int current)
        {
            OnDeathsChanged?.Invoke(current);
        }

        /// <summary>
        /// Initializers give a fresh character its defaults before the server writes anything:
        /// empty name and skin, alive, health k_DefaultHealth, zero armor, team 0, zero score and
        /// ping.
        /// </summary>
        readonly NetworkVariable<FixedString64Bytes> m_CharacterName = new();
        readonly NetworkVariable<FixedString128Bytes> m_CurrentSkinName = new();
        readonly NetworkVariable<bool> m_IsAlive = new(true);
        readonly NetworkVariable<int> m_Health = new(k_DefaultHealth);
        readonly NetworkVariable<int> m_Armor = new(0);
        readonly NetworkVariable<uint> m_TeamId = new(0);
        readonly NetworkVariable<int> m_Kills = new(0);
        readonly NetworkVariable<int> m_Deaths = new(0);
        readonly NetworkVariable<ushort> m_Ping = new(0);
        /// <summary>
        /// Starts at NUM_SABER_COLORS, the same value SetSaberColor stores for out-of-range input.
        /// </summary>
        readonly NetworkVariable<byte> m_SaberColor = new((byte) SaberColor.NUM_SABER_COLORS);
        readonly NetworkVariable<byte> m_SaberHilt = new(0);
        /// <summary>
        /// The literal -1 matches k_NoSpectatorClient, so IsFollowing is false until SetSession
        /// stores a non-negative client.
        /// </summary>
        readonly NetworkVariable<int> m_SpectatorClient = new(-1);
        readonly NetworkVariable<int> m_Wins = new(0);
        readonly NetworkVariable<int> m_Losses = new(0);
    }
}
