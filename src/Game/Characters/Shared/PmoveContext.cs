/*
 * Defines the data one player movement step works on. PlayerCommand carries a client's input and
 * serializes itself for Netcode, and PmoveEvent pairs an entity event with an integer parameter.
 * PmoveContext gathers the player state, command, world queries, lookup tables and per-step
 * scratch values in one mutable object. Events raised during a step are appended to the context's
 * list in order, and nothing here clears that list.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    public struct PlayerCommand
        : Unity.Netcode.INetworkSerializable
    {
        /// <summary>
        /// True when any bit of the given mask is set in buttons, so a mask of several buttons
        /// matches if even one of them is held.
        /// </summary>
        public readonly bool HasButton(int button)
        {
            return (buttons & button) != 0;
        }

        /// <summary>
        /// The same method both reads and writes, so the call order below is the wire layout.
        /// Adding, removing or reordering a field changes the format on both ends.
        /// </summary>
        public void NetworkSerialize<T>(Unity.Netcode.BufferSerializer<T> serializer)
            where T : Unity.Netcode.IReaderWriter
        {
            serializer.SerializeValue(ref serverTime);
            serializer.SerializeValue(ref pitch);
            serializer.SerializeValue(ref yaw);
            serializer.SerializeValue(ref buttons);
            serializer.SerializeValue(ref weapon);
            serializer.SerializeValue(ref forcesel);
            serializer.SerializeValue(ref invensel);
            serializer.SerializeValue(ref generic_cmd);
            serializer.SerializeValue(ref forwardmove);
            serializer.SerializeValue(ref rightmove);
            serializer.SerializeValue(ref upmove);
            serializer.SerializeValue(ref sequenceNumber);
        }

        public int serverTime;
        public float pitch;
        public float yaw;
        public int buttons;
        public byte weapon;
        public byte forcesel;
        public byte invensel;
        public byte generic_cmd;
        public sbyte forwardmove;
        public sbyte rightmove;
        public sbyte upmove;
        public uint sequenceNumber;
    }
    public readonly struct PmoveEvent
    {
        public readonly EntityEvent entityEvent;
        public readonly int parameter;

        public PmoveEvent(EntityEvent entityEvent, int parameter)
        {
            this.entityEvent = entityEvent;
            this.parameter = parameter;
        }
    }

    public sealed class PmoveContext
    {
        /// <summary>
        /// With UnityPmoveWorld, bits 1 and 16 select the BrushCollision layer and bit 256 selects
        /// the Player layer, so a trace with this default mask hits both.
        /// </summary>
        public int tracemask = (1 | 16) | 256;

        public PlayerState ps;
        public PlayerCommand cmd;
        public IPmoveWorld world;
        public AnimationTable animations;
        public SaberMoveTable saberMoves;
        public Jk2Gametype gametype;

        public Vector3 mins;
        public Vector3 maxs;
        public int watertype;
        public int waterlevel;
        public float xyspeed;
        public bool noFootsteps;

        public Vector3 forward;
        public Vector3 right;
        public Vector3 up;

        public float frametime;
        public int msec;

        public bool walking;
        public bool groundPlane;
        public PmoveTrace groundTrace;
        public float impactSpeed;

        public Vector3 previous_origin;
        public Vector3 previous_velocity;
        public int previous_waterlevel;

        public readonly PlayerState[] bgClients = new PlayerState[32];
        public readonly List<PmoveEvent> events = new();

        /// <summary>
        /// The parameter defaults to 0 for events that carry no value; events keep the order in
        /// which they were added.
        /// </summary>
        public void AddEvent(EntityEvent entityEvent, int parameter = 0)
        {
            events.Add(new PmoveEvent(entityEvent, parameter));
        }
    }
}
