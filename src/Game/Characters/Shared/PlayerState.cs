/*
 * Holds one player's simulation state as a flat set of public fields, and moves it between
 * instances and across the network. Write packs the fields into a Unity Netcode FastBufferWriter
 * one value at a time. Read unpacks them from a FastBufferReader in the identical sequence, and
 * CopyFrom assigns them from another instance in that same sequence. The stream carries no field
 * names, tags, counts or version, so a value's position is its only identity, and both peers must
 * share the same field list, types and order. The nested fd object is handled by its own Write,
 * Read and CopyFrom at one fixed point in each sequence, and nothing here validates or clamps any
 * value.
 */
#nullable enable

using Unity.Netcode;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    /// <summary>
    /// Per-player movement, combat and force state, with packed network
    /// serialization and a copy helper.
    /// </summary>
    public sealed class PlayerState
    {
        /// <summary>
        /// No constructor sets values, so a new instance starts with every int and float at zero,
        /// every bool false, every Vector3 at Vector3.zero and every array filled with zeros.
        /// </summary>
        public int          commandTime;
        public int          pm_type;
        public int          bobCycle;
        public int          pm_flags;
        public int          pm_time;

        /// <summary>
        /// Vector3 is a struct, so assigning origin or velocity copies all three components, and
        /// each travels as one packed Vector3 entry in the stream.
        /// </summary>
        public Vector3      origin;
        public Vector3      velocity;

        public int          weaponTime;
        public int          weaponChargeTime;
        public int          weaponChargeSubtractTime;

        /// <summary>
        /// gravity, speed and basespeed are ints, not floats. Their packed encoding differs from a
        /// float's, so changing one of these types alters the wire format and needs the same change
        /// on every peer.
        /// </summary>
        public int          gravity;
        public int          speed;
        public int          basespeed;
        /// <summary>
        /// Allocated once with length 3 and readonly, so the array reference never changes: Read
        /// fills it in place and CopyFrom copies elements into it. Write, Read and CopyFrom all
        /// hard-code the count 3, so a longer array would leave its extra slots unsent and
        /// uncopied, and a shorter one would throw IndexOutOfRangeException.
        /// </summary>
        public readonly int[] delta_angles = new int[3];

        public int          useTime;
        public int          groundEntityNum;

        public int          legsTimer;
        public int          legsAnim;
        public int          torsoTimer;
        public int          torsoAnim;

        public int          movementDir;
        public int          eFlags;

        public int          eventSequence;
        /// <summary>
        /// events and eventParms each hold 2 ints. The serializer sends all of events before any of
        /// eventParms rather than as interleaved pairs.
        /// </summary>
        public readonly int[] events     = new int[2];
        public readonly int[] eventParms = new int[2];

        public int          externalEvent;
        public int          externalEventParm;
        public int          externalEventTime;

        public int          clientNum;
        public int          weapon;
        public int          weaponstate;

        public Vector3      viewangles;
        public int          viewheight;

        public int          damageEvent;
        public int          damageYaw;
        public int          damagePitch;
        public int          damageCount;
        public int          damageType;

        public int          painTime;
        public int          painDirection;

        /// <summary>
        /// Float angles alternate with bool flags here, and the write order is angle, flag, angle,
        /// flag; Read relies on exactly that alternation.
        /// </summary>
        public float        yawAngle;
        public bool         yawing;
        public float        pitchAngle;
        public bool         pitching;

        /// <summary>
        /// Four fixed arrays of 16 ints. The serializer sends them one after another, 64 values in
        /// all, with no length prefix, so the size 16 must be identical on both sides.
        /// </summary>
        public readonly int[] stats      = new int[16];
        public readonly int[] persistant = new int[16];
        public readonly int[] powerups   = new int[16];
        public readonly int[] ammo       = new int[16];

        public int          generic1;
        public int          loopSound;
        public int          jumppad_ent;
        public int          ping;
        public int          pmove_framecount;
        public int          jumppad_frame;
        public int          entityEventSequence;
        public int          lastOnGround;

        // Force and saber fields
        public bool         saberInFlight;
        public bool         saberActive;
        public int          saberMove;
        public int          saberBlocking;
        public int          saberBlocked;
        public int          saberLockTime;
        public int          saberLockEnemy;
        public int          saberLockFrame;
        public int          saberLockHits;
        public bool         saberLockAdvance;
        public int          saberEntityNum;
        /// <summary>
        /// saberEntityDist is a float among int saber fields, so Write and Read pass it to the
        /// float overload rather than the int one.
        /// </summary>
        public float        saberEntityDist;
        public int          saberEntityState;
        public int          saberThrowDelay;
        public bool         saberCanThrow;
        public int          saberDidThrowTime;
        public int          saberDamageDebounceTime;
        public int          saberHitWallSoundDebounceTime;
        public int          saberEventFlags;

        public int          rocketLockIndex;
        /// <summary>
        /// rocketLockIndex is an int while the three rocket times after it are floats, so these
        /// four fields go through two different packed overloads.
        /// </summary>
        public float        rocketLastValidTime;
        public float        rocketLockTime;
        public float        rocketTargetTime;

        public int          emplacedIndex;
        public float        emplacedTime;

        public bool         isJediMaster;

        public int          saberIndex;
        public int          genericEnemyIndex;

        public float        droneFireTime;
        public float        droneExistTime;

        public int          activeForcePass;
        public bool         hasDetPackPlanted;

        /// <summary>
        /// The only float array, with 18 slots sent as 18 packed floats straight after
        /// hasDetPackPlanted. The count 18 is repeated in Write, Read and CopyFrom and must change
        /// together with this initializer.
        /// </summary>
        public readonly float[] holocronsCarried = new float[18];
        public int          holocronCantTouch;
        public float        holocronCantTouchTime;
        public int          holocronBits;

        public int          legsAnimExecute;
        public int          torsoAnimExecute;
        public int          fullAnimExecute;

        public int          electrifyTime;
        public int          saberAttackSequence;
        public int          saberIdleWound;
        public int          saberAttackWound;
        public int          saberBlockTime;

        public int          otherKiller;
        public int          otherKillerTime;
        public int          otherKillerDebounceTime;

        /// <summary>
        /// Created along with each PlayerState and readonly, so it is never replaced. Read and
        /// CopyFrom update its contents through its own methods instead of swapping the reference,
        /// which means two PlayerState instances never end up sharing one ForceData through this
        /// class.
        /// </summary>
        public readonly ForceData fd = new ForceData();

        public bool         forceJumpFlip;
        public int          forceHandExtend;
        public int          forceHandExtendTime;
        public int          forceRageDrainTime;
        public int          forceDodgeAnim;
        public bool         quickerGetup;
        public int          groundTime;
        public int          footstepTime;
        public int          otherSoundTime;
        public float        otherSoundLen;

        public int          forceGripMoveInterval;
        public int          forceGripChangeMovetype;
        public int          forceKickFlip;

        public int          duelIndex;
        public int          duelTime;
        public bool         duelInProgress;
        public int          saberAttackChainCount;
        public bool         saberHolstered;

        public bool         usingATST;
        public bool         atstAltFire;

        public int          holdMoveTime;
        public int          forceAllowDeactivateTime;

        public int          zoomMode;
        public int          zoomTime;
        public bool         zoomLocked;
        public float        zoomFov;
        public int          zoomLockTime;

        public int          fallingToDeath;
        public int          useDelay;
        public bool         inAirAnim;

        public bool         dualBlade;
        /// <summary>
        /// lastHitLoc is the final field in all three sequences. A field appended after it leaves
        /// every earlier stream position unchanged, but the receiver still needs the matching Read
        /// call at the end.
        /// </summary>
        public Vector3      lastHitLoc;

        // -----------------------------------------------------------------------
        // Serialization
        // -----------------------------------------------------------------------

        public void Write(FastBufferWriter writer)
        {
            // Write appends each field to writer with the packed encoding, in which an int's byte
            // count depends on its magnitude rather than being a fixed four bytes. Nothing
            // separates or labels the values, so Read can only recover them by consuming the same
            // types in the same order. The writer is not reset or moved first, so the data lands
            // at its current position, after anything written earlier.
            BytePacker.WriteValuePacked(writer, commandTime);
            BytePacker.WriteValuePacked(writer, pm_type);
            BytePacker.WriteValuePacked(writer, bobCycle);
            BytePacker.WriteValuePacked(writer, pm_flags);
            BytePacker.WriteValuePacked(writer, pm_time);
            // Vector3 fields use the Vector3 overload, which packs x, y and z in turn as a single
            // entry of the sequence.
            BytePacker.WriteValuePacked(writer, origin);
            BytePacker.WriteValuePacked(writer, velocity);
            BytePacker.WriteValuePacked(writer, weaponTime);
            BytePacker.WriteValuePacked(writer, weaponChargeTime);
            BytePacker.WriteValuePacked(writer, weaponChargeSubtractTime);
            BytePacker.WriteValuePacked(writer, gravity);
            BytePacker.WriteValuePacked(writer, speed);
            BytePacker.WriteValuePacked(writer, basespeed);
            // Each array is sent element by element with a fixed loop count and no length prefix.
            // For delta_angles that is exactly 3 ints, indices 0 to 2.
            for (int i = 0; i < 3; i++) BytePacker.WriteValuePacked(writer, delta_angles[i]);
            BytePacker.WriteValuePacked(writer, useTime);
            BytePacker.WriteValuePacked(writer, groundEntityNum);
            BytePacker.WriteValuePacked(writer, legsTimer);
            BytePacker.WriteValuePacked(writer, legsAnim);
            BytePacker.WriteValuePacked(writer, torsoTimer);
            BytePacker.WriteValuePacked(writer, torsoAnim);
            BytePacker.WriteValuePacked(writer, movementDir);
            BytePacker.WriteValuePacked(writer, eFlags);
            BytePacker.WriteValuePacked(writer, eventSequence);
            // events go out as a block of 2, then eventParms as a block of 2. For events {a, b}
            // and eventParms {c, d}, the stream order is a, b, c, d.
            for (int i = 0; i < 2; i++) BytePacker.WriteValuePacked(writer, events[i]);
            for (int i = 0; i < 2; i++) BytePacker.WriteValuePacked(writer, eventParms[i]);
            BytePacker.WriteValuePacked(writer, externalEvent);
            BytePacker.WriteValuePacked(writer, externalEventParm);
            BytePacker.WriteValuePacked(writer, externalEventTime);
            BytePacker.WriteValuePacked(writer, clientNum);
            BytePacker.WriteValuePacked(writer, weapon);
            BytePacker.WriteValuePacked(writer, weaponstate);
            BytePacker.WriteValuePacked(writer, viewangles);
            BytePacker.WriteValuePacked(writer, viewheight);
            BytePacker.WriteValuePacked(writer, damageEvent);
            BytePacker.WriteValuePacked(writer, damageYaw);
            BytePacker.WriteValuePacked(writer, damagePitch);
            BytePacker.WriteValuePacked(writer, damageCount);
            BytePacker.WriteValuePacked(writer, damageType);
            BytePacker.WriteValuePacked(writer, painTime);
            BytePacker.WriteValuePacked(writer, painDirection);
            // The float yawAngle and the bool yawing use different overloads and encodings, so
            // changing a field's type on one side only misaligns every value after it.
            BytePacker.WriteValuePacked(writer, yawAngle);
            BytePacker.WriteValuePacked(writer, yawing);
            BytePacker.WriteValuePacked(writer, pitchAngle);
            BytePacker.WriteValuePacked(writer, pitching);
            // These four loops emit 64 consecutive ints in the order stats, persistant, powerups,
            // ammo. Positions are fixed only as a count of values, not bytes, because packed ints
            // vary in size.
            for (int i = 0; i < 16; i++) BytePacker.WriteValuePacked(writer, stats[i]);
            for (int i = 0; i < 16; i++) BytePacker.WriteValuePacked(writer, persistant[i]);
            for (int i = 0; i < 16; i++) BytePacker.WriteValuePacked(writer, powerups[i]);
            for (int i = 0; i < 16; i++) BytePacker.WriteValuePacked(writer, ammo[i]);
            BytePacker.WriteValuePacked(writer, generic1);
            BytePacker.WriteValuePacked(writer, loopSound);
            BytePacker.WriteValuePacked(writer, jumppad_ent);
            BytePacker.WriteValuePacked(writer, ping);
            BytePacker.WriteValuePacked(writer, pmove_framecount);
            BytePacker.WriteValuePacked(writer, jumppad_frame);
            BytePacker.WriteValuePacked(writer, entityEventSequence);
            BytePacker.WriteValuePacked(writer, lastOnGround);
            // The order of these calls, not the order of the field declarations, defines the
            // stream; here the two match, with bools interleaved among the int saber fields.
            BytePacker.WriteValuePacked(writer, saberInFlight);
            BytePacker.WriteValuePacked(writer, saberActive);
            BytePacker.WriteValuePacked(writer, saberMove);
            BytePacker.WriteValuePacked(writer, saberBlocking);
            BytePacker.WriteValuePacked(writer, saberBlocked);
            BytePacker.WriteValuePacked(writer, saberLockTime);
            BytePacker.WriteValuePacked(writer, saberLockEnemy);
            BytePacker.WriteValuePacked(writer, saberLockFrame);
            BytePacker.WriteValuePacked(writer, saberLockHits);
            BytePacker.WriteValuePacked(writer, saberLockAdvance);
            BytePacker.WriteValuePacked(writer, saberEntityNum);
            BytePacker.WriteValuePacked(writer, saberEntityDist);
            BytePacker.WriteValuePacked(writer, saberEntityState);
            BytePacker.WriteValuePacked(writer, saberThrowDelay);
            BytePacker.WriteValuePacked(writer, saberCanThrow);
            BytePacker.WriteValuePacked(writer, saberDidThrowTime);
            BytePacker.WriteValuePacked(writer, saberDamageDebounceTime);
            BytePacker.WriteValuePacked(writer, saberHitWallSoundDebounceTime);
            BytePacker.WriteValuePacked(writer, saberEventFlags);
            BytePacker.WriteValuePacked(writer, rocketLockIndex);
            BytePacker.WriteValuePacked(writer, rocketLastValidTime);
            BytePacker.WriteValuePacked(writer, rocketLockTime);
            BytePacker.WriteValuePacked(writer, rocketTargetTime);
            BytePacker.WriteValuePacked(writer, emplacedIndex);
            BytePacker.WriteValuePacked(writer, emplacedTime);
            BytePacker.WriteValuePacked(writer, isJediMaster);
            BytePacker.WriteValuePacked(writer, saberIndex);
            BytePacker.WriteValuePacked(writer, genericEnemyIndex);
            BytePacker.WriteValuePacked(writer, droneFireTime);
            BytePacker.WriteValuePacked(writer, droneExistTime);
            BytePacker.WriteValuePacked(writer, activeForcePass);
            BytePacker.WriteValuePacked(writer, hasDetPackPlanted);
            // 18 packed floats follow the bool hasDetPackPlanted, one per holocronsCarried slot.
            for (int i = 0; i < 18; i++) BytePacker.WriteValuePacked(writer, holocronsCarried[i]);
            BytePacker.WriteValuePacked(writer, holocronCantTouch);
            BytePacker.WriteValuePacked(writer, holocronCantTouchTime);
            BytePacker.WriteValuePacked(writer, holocronBits);
            BytePacker.WriteValuePacked(writer, legsAnimExecute);
            BytePacker.WriteValuePacked(writer, torsoAnimExecute);
            BytePacker.WriteValuePacked(writer, fullAnimExecute);
            BytePacker.WriteValuePacked(writer, electrifyTime);
            BytePacker.WriteValuePacked(writer, saberAttackSequence);
            BytePacker.WriteValuePacked(writer, saberIdleWound);
            BytePacker.WriteValuePacked(writer, saberAttackWound);
            BytePacker.WriteValuePacked(writer, saberBlockTime);
            BytePacker.WriteValuePacked(writer, otherKiller);
            BytePacker.WriteValuePacked(writer, otherKillerTime);
            BytePacker.WriteValuePacked(writer, otherKillerDebounceTime);
            // fd writes its own data inline at this point, between otherKillerDebounceTime and
            // forceJumpFlip. Read must call fd.Read at the matching point so that forceJumpFlip
            // and everything after it start at the right position.
            fd.Write(writer);
            BytePacker.WriteValuePacked(writer, forceJumpFlip);
            BytePacker.WriteValuePacked(writer, forceHandExtend);
            BytePacker.WriteValuePacked(writer, forceHandExtendTime);
            BytePacker.WriteValuePacked(writer, forceRageDrainTime);
            BytePacker.WriteValuePacked(writer, forceDodgeAnim);
            BytePacker.WriteValuePacked(writer, quickerGetup);
            BytePacker.WriteValuePacked(writer, groundTime);
            BytePacker.WriteValuePacked(writer, footstepTime);
            BytePacker.WriteValuePacked(writer, otherSoundTime);
            BytePacker.WriteValuePacked(writer, otherSoundLen);
            BytePacker.WriteValuePacked(writer, forceGripMoveInterval);
            BytePacker.WriteValuePacked(writer, forceGripChangeMovetype);
            BytePacker.WriteValuePacked(writer, forceKickFlip);
            BytePacker.WriteValuePacked(writer, duelIndex);
            BytePacker.WriteValuePacked(writer, duelTime);
            BytePacker.WriteValuePacked(writer, duelInProgress);
            BytePacker.WriteValuePacked(writer, saberAttackChainCount);
            BytePacker.WriteValuePacked(writer, saberHolstered);
            BytePacker.WriteValuePacked(writer, usingATST);
            BytePacker.WriteValuePacked(writer, atstAltFire);
            BytePacker.WriteValuePacked(writer, holdMoveTime);
            BytePacker.WriteValuePacked(writer, forceAllowDeactivateTime);
            BytePacker.WriteValuePacked(writer, zoomMode);
            BytePacker.WriteValuePacked(writer, zoomTime);
            BytePacker.WriteValuePacked(writer, zoomLocked);
            BytePacker.WriteValuePacked(writer, zoomFov);
            BytePacker.WriteValuePacked(writer, zoomLockTime);
            BytePacker.WriteValuePacked(writer, fallingToDeath);
            BytePacker.WriteValuePacked(writer, useDelay);
            BytePacker.WriteValuePacked(writer, inAirAnim);
            BytePacker.WriteValuePacked(writer, dualBlade);
            // This is the last value written, so the writer is left just past lastHitLoc, ready
            // for whatever the caller writes next.
            BytePacker.WriteValuePacked(writer, lastHitLoc);
        }

        /// <summary>
        /// Read overwrites this instance's fields from reader in the exact order Write produced
        /// them, each out argument storing straight into a field or array slot. It starts at the
        /// reader's current position and leaves the reader just past the last value, so a caller
        /// can go on to read data written after a PlayerState. If a read throws partway, the fields
        /// before that point already hold new values and the rest keep old ones, so the instance
        /// can mix two states.
        /// </summary>
        public void Read(FastBufferReader reader)
        {
            ByteUnpacker.ReadValuePacked(reader, out commandTime);
            ByteUnpacker.ReadValuePacked(reader, out pm_type);
            ByteUnpacker.ReadValuePacked(reader, out bobCycle);
            ByteUnpacker.ReadValuePacked(reader, out pm_flags);
            ByteUnpacker.ReadValuePacked(reader, out pm_time);
            // Reading into a Vector3 field replaces all three components at once.
            ByteUnpacker.ReadValuePacked(reader, out origin);
            ByteUnpacker.ReadValuePacked(reader, out velocity);
            ByteUnpacker.ReadValuePacked(reader, out weaponTime);
            ByteUnpacker.ReadValuePacked(reader, out weaponChargeTime);
            ByteUnpacker.ReadValuePacked(reader, out weaponChargeSubtractTime);
            ByteUnpacker.ReadValuePacked(reader, out gravity);
            ByteUnpacker.ReadValuePacked(reader, out speed);
            ByteUnpacker.ReadValuePacked(reader, out basespeed);
            // out delta_angles[i] writes into the existing readonly array and allocates no new
            // one, so any other reference to this same array sees the new values.
            for (int i = 0; i < 3; i++) ByteUnpacker.ReadValuePacked(reader, out delta_angles[i]);
            ByteUnpacker.ReadValuePacked(reader, out useTime);
            ByteUnpacker.ReadValuePacked(reader, out groundEntityNum);
            ByteUnpacker.ReadValuePacked(reader, out legsTimer);
            ByteUnpacker.ReadValuePacked(reader, out legsAnim);
            ByteUnpacker.ReadValuePacked(reader, out torsoTimer);
            ByteUnpacker.ReadValuePacked(reader, out torsoAnim);
            ByteUnpacker.ReadValuePacked(reader, out movementDir);
            ByteUnpacker.ReadValuePacked(reader, out eFlags);
            ByteUnpacker.ReadValuePacked(reader, out eventSequence);
            // Must read events as a block of 2 before eventParms, mirroring Write. Reading them
            // interleaved would assign c to events[1] and b to eventParms[0] from the stream a, b,
            // c, d, swapping the two middle values.
            for (int i = 0; i < 2; i++) ByteUnpacker.ReadValuePacked(reader, out events[i]);
            for (int i = 0; i < 2; i++) ByteUnpacker.ReadValuePacked(reader, out eventParms[i]);
            ByteUnpacker.ReadValuePacked(reader, out externalEvent);
            ByteUnpacker.ReadValuePacked(reader, out externalEventParm);
            ByteUnpacker.ReadValuePacked(reader, out externalEventTime);
            ByteUnpacker.ReadValuePacked(reader, out clientNum);
            ByteUnpacker.ReadValuePacked(reader, out weapon);
            ByteUnpacker.ReadValuePacked(reader, out weaponstate);
            ByteUnpacker.ReadValuePacked(reader, out viewangles);
            ByteUnpacker.ReadValuePacked(reader, out viewheight);
            ByteUnpacker.ReadValuePacked(reader, out damageEvent);
            ByteUnpacker.ReadValuePacked(reader, out damageYaw);
            ByteUnpacker.ReadValuePacked(reader, out damagePitch);
            ByteUnpacker.ReadValuePacked(reader, out damageCount);
            ByteUnpacker.ReadValuePacked(reader, out damageType);
            ByteUnpacker.ReadValuePacked(reader, out painTime);
            ByteUnpacker.ReadValuePacked(reader, out painDirection);
            ByteUnpacker.ReadValuePacked(reader, out yawAngle);
            ByteUnpacker.ReadValuePacked(reader, out yawing);
            ByteUnpacker.ReadValuePacked(reader, out pitchAngle);
            ByteUnpacker.ReadValuePacked(reader, out pitching);
            // Four loops of 16 restore 64 ints into the existing arrays. If a peer sent a
            // different count, every field after this point would pick up the wrong values.
            for (int i = 0; i < 16; i++) ByteUnpacker.ReadValuePacked(reader, out stats[i]);
            for (int i = 0; i < 16; i++) ByteUnpacker.ReadValuePacked(reader, out persistant[i]);
            for (int i = 0; i < 16; i++) ByteUnpacker.ReadValuePacked(reader, out powerups[i]);
            for (int i = 0; i < 16; i++) ByteUnpacker.ReadValuePacked(reader, out ammo[i]);
            ByteUnpacker.ReadValuePacked(reader, out generic1);
            ByteUnpacker.ReadValuePacked(reader, out loopSound);
            ByteUnpacker.ReadValuePacked(reader, out jumppad_ent);
            ByteUnpacker.ReadValuePacked(reader, out ping);
            ByteUnpacker.ReadValuePacked(reader, out pmove_framecount);
            ByteUnpacker.ReadValuePacked(reader, out jumppad_frame);
            ByteUnpacker.ReadValuePacked(reader, out entityEventSequence);
            ByteUnpacker.ReadValuePacked(reader, out lastOnGround);
            ByteUnpacker.ReadValuePacked(reader, out saberInFlight);
            ByteUnpacker.ReadValuePacked(reader, out saberActive);
            ByteUnpacker.ReadValuePacked(reader, out saberMove);
            ByteUnpacker.ReadValuePacked(reader, out saberBlocking);
            ByteUnpacker.ReadValuePacked(reader, out saberBlocked);
            ByteUnpacker.ReadValuePacked(reader, out saberLockTime);
            ByteUnpacker.ReadValuePacked(reader, out saberLockEnemy);
            ByteUnpacker.ReadValuePacked(reader, out saberLockFrame);
            ByteUnpacker.ReadValuePacked(reader, out saberLockHits);
            ByteUnpacker.ReadValuePacked(reader, out saberLockAdvance);
            ByteUnpacker.ReadValuePacked(reader, out saberEntityNum);
            ByteUnpacker.ReadValuePacked(reader, out saberEntityDist);
            ByteUnpacker.ReadValuePacked(reader, out saberEntityState);
            ByteUnpacker.ReadValuePacked(reader, out saberThrowDelay);
            ByteUnpacker.ReadValuePacked(reader, out saberCanThrow);
            ByteUnpacker.ReadValuePacked(reader, out saberDidThrowTime);
            ByteUnpacker.ReadValuePacked(reader, out saberDamageDebounceTime);
            ByteUnpacker.ReadValuePacked(reader, out saberHitWallSoundDebounceTime);
            ByteUnpacker.ReadValuePacked(reader, out saberEventFlags);
            ByteUnpacker.ReadValuePacked(reader, out rocketLockIndex);
            ByteUnpacker.ReadValuePacked(reader, out rocketLastValidTime);
            ByteUnpacker.ReadValuePacked(reader, out rocketLockTime);
            ByteUnpacker.ReadValuePacked(reader, out rocketTargetTime);
            ByteUnpacker.ReadValuePacked(reader, out emplacedIndex);
            ByteUnpacker.ReadValuePacked(reader, out emplacedTime);
            ByteUnpacker.ReadValuePacked(reader, out isJediMaster);
            ByteUnpacker.ReadValuePacked(reader, out saberIndex);
            ByteUnpacker.ReadValuePacked(reader, out genericEnemyIndex);
            ByteUnpacker.ReadValuePacked(reader, out droneFireTime);
            ByteUnpacker.ReadValuePacked(reader, out droneExistTime);
            ByteUnpacker.ReadValuePacked(reader, out activeForcePass);
            ByteUnpacker.ReadValuePacked(reader, out hasDetPackPlanted);
            // Fills the 18 holocronsCarried slots as floats. Reading them as ints here would
            // consume a different encoding and shift everything that follows.
            for (int i = 0; i < 18; i++) ByteUnpacker.ReadValuePacked(reader, out holocronsCarried[i]);
            ByteUnpacker.ReadValuePacked(reader, out holocronCantTouch);
            ByteUnpacker.ReadValuePacked(reader, out holocronCantTouchTime);
            ByteUnpacker.ReadValuePacked(reader, out holocronBits);
            ByteUnpacker.ReadValuePacked(reader, out legsAnimExecute);
            ByteUnpacker.ReadValuePacked(reader, out torsoAnimExecute);
            ByteUnpacker.ReadValuePacked(reader, out fullAnimExecute);
            ByteUnpacker.ReadValuePacked(reader, out electrifyTime);
            ByteUnpacker.ReadValuePacked(reader, out saberAttackSequence);
            ByteUnpacker.ReadValuePacked(reader, out saberIdleWound);
            ByteUnpacker.ReadValuePacked(reader, out saberAttackWound);
            ByteUnpacker.ReadValuePacked(reader, out saberBlockTime);
            ByteUnpacker.ReadValuePacked(reader, out otherKiller);
            ByteUnpacker.ReadValuePacked(reader, out otherKillerTime);
            ByteUnpacker.ReadValuePacked(reader, out otherKillerDebounceTime);
            // fd.Read sits at the same position as fd.Write and must consume exactly what fd.Write
            // produced; otherwise forceJumpFlip and every later field would be read from the wrong
            // place.
            fd.Read(reader);
            ByteUnpacker.ReadValuePacked(reader, out forceJumpFlip);
            ByteUnpacker.ReadValuePacked(reader, out forceHandExtend);
            ByteUnpacker.ReadValuePacked(reader, out forceHandExtendTime);
            ByteUnpacker.ReadValuePacked(reader, out forceRageDrainTime);
            ByteUnpacker.ReadValuePacked(reader, out forceDodgeAnim);
            ByteUnpacker.ReadValuePacked(reader, out quickerGetup);
            ByteUnpacker.ReadValuePacked(reader, out groundTime);
            ByteUnpacker.ReadValuePacked(reader, out footstepTime);
            ByteUnpacker.ReadValuePacked(reader, out otherSoundTime);
            ByteUnpacker.ReadValuePacked(reader, out otherSoundLen);
            ByteUnpacker.ReadValuePacked(reader, out forceGripMoveInterval);
            ByteUnpacker.ReadValuePacked(reader, out forceGripChangeMovetype);
            ByteUnpacker.ReadValuePacked(reader, out forceKickFlip);
            ByteUnpacker.ReadValuePacked(reader, out duelIndex);
            ByteUnpacker.ReadValuePacked(reader, out duelTime);
            ByteUnpacker.ReadValuePacked(reader, out duelInProgress);
            ByteUnpacker.ReadValuePacked(reader, out saberAttackChainCount);
            ByteUnpacker.ReadValuePacked(reader, out saberHolstered);
            ByteUnpacker.ReadValuePacked(reader, out usingATST);
            ByteUnpacker.ReadValuePacked(reader, out atstAltFire);
            ByteUnpacker.ReadValuePacked(reader, out holdMoveTime);
            ByteUnpacker.ReadValuePacked(reader, out forceAllowDeactivateTime);
            ByteUnpacker.ReadValuePacked(reader, out zoomMode);
            ByteUnpacker.ReadValuePacked(reader, out zoomTime);
            ByteUnpacker.ReadValuePacked(reader, out zoomLocked);
            ByteUnpacker.ReadValuePacked(reader, out zoomFov);
            ByteUnpacker.ReadValuePacked(reader, out zoomLockTime);
            ByteUnpacker.ReadValuePacked(reader, out fallingToDeath);
            ByteUnpacker.ReadValuePacked(reader, out useDelay);
            ByteUnpacker.ReadValuePacked(reader, out inAirAnim);
            ByteUnpacker.ReadValuePacked(reader, out dualBlade);
            // This is the last value consumed, so the reader is left positioned after lastHitLoc.
            ByteUnpacker.ReadValuePacked(reader, out lastHitLoc);
        }

        // -----------------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------------

        public void CopyFrom(PlayerState other)
        {
            // CopyFrom turns this instance into a field-by-field copy of other, following the same
            // order as Write. Scalars and Vector3 structs are copied by value, arrays are copied
            // element by element into this instance's own arrays, and fd delegates to its own
            // CopyFrom, so later changes to other's scalars or arrays do not show up here. Passing
            // null throws NullReferenceException on this first read of other, before any field
            // here has changed.
            commandTime              = other.commandTime;
            pm_type                  = other.pm_type;
            bobCycle                 = other.bobCycle;
            pm_flags                 = other.pm_flags;
            pm_time                  = other.pm_time;
            // Vector3 is a struct, so this copies the components, and later edits to other.origin
            // do not affect this.origin.
            origin                   = other.origin;
            velocity                 = other.velocity;
            weaponTime               = other.weaponTime;
            weaponChargeTime         = other.weaponChargeTime;
            weaponChargeSubtractTime = other.weaponChargeSubtractTime;
            gravity                  = other.gravity;
            speed                    = other.speed;
            basespeed                = other.basespeed;
            // Array.Copy copies the 3 ints into the existing delta_angles instead of sharing
            // other's array, which the readonly field would not allow in any case.
            System.Array.Copy(other.delta_angles, delta_angles, 3);
            useTime                  = other.useTime;
            groundEntityNum          = other.groundEntityNum;
            legsTimer                = other.legsTimer;
            legsAnim                 = other.legsAnim;
            torsoTimer               = other.torsoTimer;
            torsoAnim                = other.torsoAnim;
            movementDir              = other.movementDir;
            eFlags                   = other.eFlags;
            eventSequence            = other.eventSequence;
            // Copies 2 elements each, so events and eventParms keep their own storage and the two
            // instances can change independently afterwards.
            System.Array.Copy(other.events,     events,     2);
            System.Array.Copy(other.eventParms, eventParms, 2);
            externalEvent            = other.externalEvent;
            externalEventParm        = other.externalEventParm;
            externalEventTime        = other.externalEventTime;
            clientNum                = other.clientNum;
            weapon                   = other.weapon;
            weaponstate              = other.weaponstate;
            viewangles               = other.viewangles;
            viewheight               = other.viewheight;
            damageEvent              = other.damageEvent;
            damageYaw                = other.damageYaw;
            damagePitch              = other.damagePitch;
            damageCount              = other.damageCount;
            damageType               = other.damageType;
            painTime                 = other.painTime;
            painDirection            = other.painDirection;
            yawAngle                 = other.yawAngle;
            yawing                   = other.yawing;
            pitchAngle               = other.pitchAngle;
            pitching                 = other.pitching;
            // Each call copies 16 elements with a hard-coded length, as the serializer loops do,
            // so both source and target arrays must be at least 16 long.
            System.Array.Copy(other.stats,      stats,      16);
            System.Array.Copy(other.persistant, persistant, 16);
            System.Array.Copy(other.powerups,   powerups,   16);
            System.Array.Copy(other.ammo,       ammo,       16);
            generic1                 = other.generic1;
            loopSound                = other.loopSound;
            jumppad_ent              = other.jumppad_ent;
            ping                     = other.ping;
            pmove_framecount         = other.pmove_framecount;
            jumppad_frame            = other.jumppad_frame;
            entityEventSequence      = other.entityEventSequence;
            lastOnGround             = other.lastOnGround;
            saberInFlight            = other.saberInFlight;
            saberActive              = other.saberActive;
            saberMove                = other.saberMove;
            saberBlocking            = other.saberBlocking;
            saberBlocked             = other.saberBlocked;
            saberLockTime            = other.saberLockTime;
            saberLockEnemy           = other.saberLockEnemy;
            saberLockFrame           = other.saberLockFrame;
            saberLockHits            = other.saberLockHits;
            saberLockAdvance         = other.saberLockAdvance;
            saberEntityNum           = other.saberEntityNum;
            saberEntityDist          = other.saberEntityDist;
            saberEntityState         = other.saberEntityState;
            saberThrowDelay          = other.saberThrowDelay;
            saberCanThrow            = other.saberCanThrow;
            saberDidThrowTime        = other.saberDidThrowTime;
            saberDamageDebounceTime  = other.saberDamageDebounceTime;
            saberHitWallSoundDebounceTime = other.saberHitWallSoundDebounceTime;
            saberEventFlags          = other.saberEventFlags;
            rocketLockIndex          = other.rocketLockIndex;
            rocketLastValidTime      = other.rocketLastValidTime;
            rocketLockTime           = other.rocketLockTime;
            rocketTargetTime         = other.rocketTargetTime;
            emplacedIndex            = other.emplacedIndex;
            emplacedTime             = other.emplacedTime;
            isJediMaster             = other.isJediMaster;
            saberIndex               = other.saberIndex;
            genericEnemyIndex        = other.genericEnemyIndex;
            droneFireTime            = other.droneFireTime;
            droneExistTime           = other.droneExistTime;
            activeForcePass          = other.activeForcePass;
            hasDetPackPlanted        = other.hasDetPackPlanted;
            // Copies all 18 float slots of holocronsCarried into this instance's own array.
            System.Array.Copy(other.holocronsCarried, holocronsCarried, 18);
            holocronCantTouch        = other.holocronCantTouch;
            holocronCantTouchTime    = other.holocronCantTouchTime;
            holocronBits             = other.holocronBits;
            legsAnimExecute          = other.legsAnimExecute;
            torsoAnimExecute         = other.torsoAnimExecute;
            fullAnimExecute          = other.fullAnimExecute;
            electrifyTime            = other.electrifyTime;
            saberAttackSequence      = other.saberAttackSequence;
            saberIdleWound           = other.saberIdleWound;
            saberAttackWound         = other.saberAttackWound;
            saberBlockTime           = other.saberBlockTime;
            otherKiller              = other.otherKiller;
            otherKillerTime          = other.otherKillerTime;
            otherKillerDebounceTime  = other.otherKillerDebounceTime;
            // fd is readonly and cannot take other.fd's reference, so its contents are copied
            // through its own CopyFrom, at the same point in the sequence as in Write and Read.
            fd.CopyFrom(other.fd);
            forceJumpFlip            = other.forceJumpFlip;
            forceHandExtend          = other.forceHandExtend;
            forceHandExtendTime      = other.forceHandExtendTime;
            forceRageDrainTime       = other.forceRageDrainTime;
            forceDodgeAnim           = other.forceDodgeAnim;
            quickerGetup             = other.quickerGetup;
            groundTime               = other.groundTime;
            footstepTime             = other.footstepTime;
            otherSoundTime           = other.otherSoundTime;
            otherSoundLen            = other.otherSoundLen;
            forceGripMoveInterval    = other.forceGripMoveInterval;
            forceGripChangeMovetype  = other.forceGripChangeMovetype;
            forceKickFlip            = other.forceKickFlip;
            duelIndex                = other.duelIndex;
            duelTime                 = other.duelTime;
            duelInProgress           = other.duelInProgress;
            saberAttackChainCount    = other.saberAttackChainCount;
            saberHolstered           = other.saberHolstered;
            usingATST                = other.usingATST;
            atstAltFire              = other.atstAltFire;
            holdMoveTime             = other.holdMoveTime;
            forceAllowDeactivateTime = other.forceAllowDeactivateTime;
            zoomMode                 = other.zoomMode;
            zoomTime                 = other.zoomTime;
            zoomLocked               = other.zoomLocked;
            zoomFov                  = other.zoomFov;
            zoomLockTime             = other.zoomLockTime;
            fallingToDeath           = other.fallingToDeath;
            useDelay                 = other.useDelay;
            inAirAnim                = other.inAirAnim;
            dualBlade                = other.dualBlade;
            // This is the last field copied. Any field not assigned in this method keeps its
            // previous value after CopyFrom, even if Write and Read carry it over the network.
            lastHitLoc               = other.lastHitLoc;
        }
    }
}
