/*
 * Holds one character's Force-power and related status values as plain public fields, and moves
 * them across the network or between instances. Write turns every field into a stream of packed
 * values, Read fills an existing instance from such a stream, and CopyFrom overwrites this
 * instance with another's values. The three methods walk the fields in the same order, and that
 * shared order is the whole wire format: there are no tags, lengths or version markers. Any field
 * added, removed, reordered or retyped must be changed at the same position in all three methods,
 * or Read will put values in the wrong fields.
 */
namespace Synotia.JediArena.Runtime.Game.Characters.Shared
{
    using System;
    using Unity.Netcode;

    /// <summary>
    /// Serializable Force-power and status state.
    /// </summary>
    public sealed class ForceData
    {
        /// <summary>
        /// Sized to 18 entries, like the three other int arrays below. Write, Read and CopyFrom all
        /// use the literal 18 for these arrays rather than Length, so resizing one array means
        /// editing its loops and its Array.Copy count as well. The arrays are readonly, so they are
        /// never replaced; Read and CopyFrom change them only element by element.
        /// </summary>
        public readonly int[] forcePowerDebounce = new int[18];
        public int forcePowersKnown;
        public int forcePowersActive;
        public int forcePowerSelected;
        public int forceButtonNeedRelease;
        public readonly int[] forcePowerDuration = new int[18];
        public int forcePower;
        public int forcePowerMax;
        public int forcePowerRegenDebounceTime;
        public readonly int[] forcePowerLevel = new int[18];
        public readonly int[] forcePowerBaseLevel = new int[18];
        public int forceUsingAdded;
        /// <summary>
        /// Float fields are mixed in among the ints. The packed overload is chosen by each field's
        /// static type, so changing a field between int and float changes its encoding on both the
        /// writing and the reading side.
        /// </summary>
        public float forceJumpZStart;
        public float forceJumpCharge;
        public int forceJumpSound;
        public int forceJumpAddTime;
        public int forceGripEntityNum;
        public int forceGripDamageDebounceTime;
        public float forceGripBeingGripped;
        public int forceGripCripple;
        public int forceGripUseTime;
        public float forceGripSoundTime;
        public float forceGripStarted;
        public float forceSpeedSmash;
        public float forceSpeedDoDamage;
        public int forceSpeedHitIndex;
        public int forceHealTime;
        public int forceHealAmount;
        public int forceMindtrickTargetIndex;
        public int forceMindtrickTargetIndex2;
        public int forceMindtrickTargetIndex3;
        public int forceMindtrickTargetIndex4;
        public int forceRageRecoveryTime;
        public int forceDrainEntNum;
        public float forceDrainTime;
        public int forceDoInit;
        public int forceSide;
        public int forceRank;
        public int forceDeactivateAll;
        /// <summary>
        /// Six entries. Unlike the 18-entry arrays, its loops and its copy use Length, so resizing
        /// it needs no other edit here. Both ends of a connection must still build it with the same
        /// size, because the stream does not record the count.
        /// </summary>
        public readonly int[] killSoundEntIndex = new int[6];
        public bool sentryDeployed;
        public int saberAnimLevel;
        public int saberDrawAnimLevel;
        public int suicides;
        public int privateDuelTime;

        /// <summary>
        /// Appends every field to writer in declaration order using Unity Netcode's packed
        /// encoding. That encoding has a variable length, so the stream has no fixed offsets and a
        /// field can only be found by reading everything before it. In total it emits 118 values:
        /// 72 from the four 18-entry arrays, 6 kill-sound entries, and 40 scalars, one of them a
        /// bool.
        /// </summary>
        public void Write(FastBufferWriter writer)
        {
            // The arrays are written one element at a time with no count in front. The reader must
            // already know the sizes.
            for (int i = 0; i < 18; ++i)
            {
                BytePacker.WriteValuePacked(writer, this.forcePowerDebounce[i]);
            }

            BytePacker.WriteValuePacked(writer, this.forcePowersKnown);
            BytePacker.WriteValuePacked(writer, this.forcePowersActive);
            BytePacker.WriteValuePacked(writer, this.forcePowerSelected);
            BytePacker.WriteValuePacked(writer, this.forceButtonNeedRelease);
            for (int i = 0; i < 18; ++i)
            {
                BytePacker.WriteValuePacked(writer, this.forcePowerDuration[i]);
            }

            BytePacker.WriteValuePacked(writer, this.forcePower);
            BytePacker.WriteValuePacked(writer, this.forcePowerMax);
            BytePacker.WriteValuePacked(writer, this.forcePowerRegenDebounceTime);
            for (int i = 0; i < 18; ++i)
            {
                BytePacker.WriteValuePacked(writer, this.forcePowerLevel[i]);
            }

            for (int i = 0; i < 18; ++i)
            {
                BytePacker.WriteValuePacked(writer, this.forcePowerBaseLevel[i]);
            }

            BytePacker.WriteValuePacked(writer, this.forceUsingAdded);
            // This is the first float in the sequence. Read must take it into a float target at
            // the same position, or every value after it will be misread.
            BytePacker.WriteValuePacked(writer, this.forceJumpZStart);
            BytePacker.WriteValuePacked(writer, this.forceJumpCharge);
            BytePacker.WriteValuePacked(writer, this.forceJumpSound);
            BytePacker.WriteValuePacked(writer, this.forceJumpAddTime);
            BytePacker.WriteValuePacked(writer, this.forceGripEntityNum);
            BytePacker.WriteValuePacked(writer, this.forceGripDamageDebounceTime);
            BytePacker.WriteValuePacked(writer, this.forceGripBeingGripped);
            BytePacker.WriteValuePacked(writer, this.forceGripCripple);
            BytePacker.WriteValuePacked(writer, this.forceGripUseTime);
            BytePacker.WriteValuePacked(writer, this.forceGripSoundTime);
            BytePacker.WriteValuePacked(writer, this.forceGripStarted);
            BytePacker.WriteValuePacked(writer, this.forceSpeedSmash);
            BytePacker.WriteValuePacked(writer, this.forceSpeedDoDamage);
            BytePacker.WriteValuePacked(writer, this.forceSpeedHitIndex);
            BytePacker.WriteValuePacked(writer, this.forceHealTime);
            BytePacker.WriteValuePacked(writer, this.forceHealAmount);
            BytePacker.WriteValuePacked(writer, this.forceMindtrickTargetIndex);
            BytePacker.WriteValuePacked(writer, this.forceMindtrickTargetIndex2);
            BytePacker.WriteValuePacked(writer, this.forceMindtrickTargetIndex3);
            BytePacker.WriteValuePacked(writer, this.forceMindtrickTargetIndex4);
            BytePacker.WriteValuePacked(writer, this.forceRageRecoveryTime);
            BytePacker.WriteValuePacked(writer, this.forceDrainEntNum);
            BytePacker.WriteValuePacked(writer, this.forceDrainTime);
            BytePacker.WriteValuePacked(writer, this.forceDoInit);
            BytePacker.WriteValuePacked(writer, this.forceSide);
            BytePacker.WriteValuePacked(writer, this.forceRank);
            BytePacker.WriteValuePacked(writer, this.forceDeactivateAll);
            // This is the only array loop bounded by Length. The writer's array size decides how
            // many values go out, so the reader's array must be the same size.
            for (int i = 0; i < this.killSoundEntIndex.Length; ++i)
            {
                BytePacker.WriteValuePacked(writer, this.killSoundEntIndex[i]);
            }

            // The single bool in the sequence; Read takes it back into a bool target at the same
            // position.
            BytePacker.WriteValuePacked(writer, this.sentryDeployed);
            BytePacker.WriteValuePacked(writer, this.saberAnimLevel);
            BytePacker.WriteValuePacked(writer, this.saberDrawAnimLevel);
            BytePacker.WriteValuePacked(writer, this.suicides);
            // This is the last value written. Any new field appended after it must also be read
            // after privateDuelTime in Read and copied in CopyFrom.
            BytePacker.WriteValuePacked(writer, this.privateDuelTime);
        }

        /// <summary>
        /// Overwrites every field of this existing instance by consuming values in exactly the
        /// order Write produced them. All 118 are read, so the reader ends up just past this
        /// record. No value is checked or clamped. If the stream came from a Write with a different
        /// field order or array size, later fields get shifted values without any error being
        /// raised here.
        /// </summary>
        public void Read(FastBufferReader reader)
        {
            for (int i = 0; i < 18; ++i)
            {
                // Passing an array element as the out argument stores the decoded value straight
                // into the existing readonly array, so no new array is allocated.
                ByteUnpacker.ReadValuePacked(reader, out this.forcePowerDebounce[i]);
            }

            // This section mirrors Write: four scalars between the debounce and duration arrays,
            // then three before the level arrays.
            ByteUnpacker.ReadValuePacked(reader, out this.forcePowersKnown);
            ByteUnpacker.ReadValuePacked(reader, out this.forcePowersActive);
            ByteUnpacker.ReadValuePacked(reader, out this.forcePowerSelected);
            ByteUnpacker.ReadValuePacked(reader, out this.forceButtonNeedRelease);
            for (int i = 0; i < 18; ++i)
            {
                ByteUnpacker.ReadValuePacked(reader, out this.forcePowerDuration[i]);
            }

            ByteUnpacker.ReadValuePacked(reader, out this.forcePower);
            ByteUnpacker.ReadValuePacked(reader, out this.forcePowerMax);
            ByteUnpacker.ReadValuePacked(reader, out this.forcePowerRegenDebounceTime);
            for (int i = 0; i < 18; ++i)
            {
                ByteUnpacker.ReadValuePacked(reader, out this.forcePowerLevel[i]);
            }

            for (int i = 0; i < 18; ++i)
            {
                ByteUnpacker.ReadValuePacked(reader, out this.forcePowerBaseLevel[i]);
            }

            // This is the long run of 28 scalars, ints and floats in the same interleaving as in
            // Write. A swap of two same-typed neighbours would still read without error but would
            // exchange their values.
            ByteUnpacker.ReadValuePacked(reader, out this.forceUsingAdded);
            ByteUnpacker.ReadValuePacked(reader, out this.forceJumpZStart);
            ByteUnpacker.ReadValuePacked(reader, out this.forceJumpCharge);
            ByteUnpacker.ReadValuePacked(reader, out this.forceJumpSound);
            ByteUnpacker.ReadValuePacked(reader, out this.forceJumpAddTime);
            ByteUnpacker.ReadValuePacked(reader, out this.forceGripEntityNum);
            ByteUnpacker.ReadValuePacked(reader, out this.forceGripDamageDebounceTime);
            ByteUnpacker.ReadValuePacked(reader, out this.forceGripBeingGripped);
            ByteUnpacker.ReadValuePacked(reader, out this.forceGripCripple);
            ByteUnpacker.ReadValuePacked(reader, out this.forceGripUseTime);
            ByteUnpacker.ReadValuePacked(reader, out this.forceGripSoundTime);
            ByteUnpacker.ReadValuePacked(reader, out this.forceGripStarted);
            ByteUnpacker.ReadValuePacked(reader, out this.forceSpeedSmash);
            ByteUnpacker.ReadValuePacked(reader, out this.forceSpeedDoDamage);
            ByteUnpacker.ReadValuePacked(reader, out this.forceSpeedHitIndex);
            ByteUnpacker.ReadValuePacked(reader, out this.forceHealTime);
            ByteUnpacker.ReadValuePacked(reader, out this.forceHealAmount);
            ByteUnpacker.ReadValuePacked(reader, out this.forceMindtrickTargetIndex);
            ByteUnpacker.ReadValuePacked(reader, out this.forceMindtrickTargetIndex2);
            ByteUnpacker.ReadValuePacked(reader, out this.forceMindtrickTargetIndex3);
            ByteUnpacker.ReadValuePacked(reader, out this.forceMindtrickTargetIndex4);
            ByteUnpacker.ReadValuePacked(reader, out this.forceRageRecoveryTime);
            ByteUnpacker.ReadValuePacked(reader, out this.forceDrainEntNum);
            ByteUnpacker.ReadValuePacked(reader, out this.forceDrainTime);
            ByteUnpacker.ReadValuePacked(reader, out this.forceDoInit);
            ByteUnpacker.ReadValuePacked(reader, out this.forceSide);
            ByteUnpacker.ReadValuePacked(reader, out this.forceRank);
            ByteUnpacker.ReadValuePacked(reader, out this.forceDeactivateAll);
            // The loop count comes from this instance's own array, which is fixed at six entries.
            // A sender with a different size would throw off every value that follows.
            for (int i = 0; i < this.killSoundEntIndex.Length; ++i)
            {
                ByteUnpacker.ReadValuePacked(reader, out this.killSoundEntIndex[i]);
            }

            // Reads the bool and the last four ints, matching the end of Write.
            ByteUnpacker.ReadValuePacked(reader, out this.sentryDeployed);
            ByteUnpacker.ReadValuePacked(reader, out this.saberAnimLevel);
            ByteUnpacker.ReadValuePacked(reader, out this.saberDrawAnimLevel);
            ByteUnpacker.ReadValuePacked(reader, out this.suicides);
            ByteUnpacker.ReadValuePacked(reader, out this.privateDuelTime);
        }

        /// <summary>
        /// Makes this instance a value copy of other. Scalars are assigned directly, and arrays are
        /// copied element by element into this instance's own readonly arrays, so the two instances
        /// never share an array and later edits to one do not show in the other. Passing null
        /// throws on the first array access, before any field has been changed.
        /// </summary>
        public void CopyFrom(ForceData other)
        {
            // Copies all 18 elements. The source array is also built with 18 entries, so the count
            // always fits.
            Array.Copy(other.forcePowerDebounce, this.forcePowerDebounce, 18);
            this.forcePowersKnown = other.forcePowersKnown;
            this.forcePowersActive = other.forcePowersActive;
            this.forcePowerSelected = other.forcePowerSelected;
            this.forceButtonNeedRelease = other.forceButtonNeedRelease;
            // The same element-wise copy is used for durations, levels and base levels. Keeping
            // these copies at 18 matters if the array sizes ever change.
            Array.Copy(other.forcePowerDuration, this.forcePowerDuration, 18);
            this.forcePower = other.forcePower;
            this.forcePowerMax = other.forcePowerMax;
            this.forcePowerRegenDebounceTime = other.forcePowerRegenDebounceTime;
            Array.Copy(other.forcePowerLevel, this.forcePowerLevel, 18);
            Array.Copy(other.forcePowerBaseLevel, this.forcePowerBaseLevel, 18);
            this.forceUsingAdded = other.forceUsingAdded;
            // The float fields are copied by assignment like the ints. Nothing is rounded here,
            // unlike any loss the network encoding might introduce.
            this.forceJumpZStart = other.forceJumpZStart;
            this.forceJumpCharge = other.forceJumpCharge;
            this.forceJumpSound = other.forceJumpSound;
            this.forceJumpAddTime = other.forceJumpAddTime;
            this.forceGripEntityNum = other.forceGripEntityNum;
            this.forceGripDamageDebounceTime = other.forceGripDamageDebounceTime;
            this.forceGripBeingGripped = other.forceGripBeingGripped;
            this.forceGripCripple = other.forceGripCripple;
            this.forceGripUseTime = other.forceGripUseTime;
            this.forceGripSoundTime = other.forceGripSoundTime;
            this.forceGripStarted = other.forceGripStarted;
            this.forceSpeedSmash = other.forceSpeedSmash;
            this.forceSpeedDoDamage = other.forceSpeedDoDamage;
            this.forceSpeedHitIndex = other.forceSpeedHitIndex;
            this.forceHealTime = other.forceHealTime;
            this.forceHealAmount = other.forceHealAmount;
            this.forceMindtrickTargetIndex = other.forceMindtrickTargetIndex;
            this.forceMindtrickTargetIndex2 = other.forceMindtrickTargetIndex2;
            this.forceMindtrickTargetIndex3 = other.forceMindtrickTargetIndex3;
            this.forceMindtrickTargetIndex4 = other.forceMindtrickTargetIndex4;
            this.forceRageRecoveryTime = other.forceRageRecoveryTime;
            this.forceDrainEntNum = other.forceDrainEntNum;
            this.forceDrainTime = other.forceDrainTime;
            this.forceDoInit = other.forceDoInit;
            this.forceSide = other.forceSide;
            this.forceRank = other.forceRank;
            this.forceDeactivateAll = other.forceDeactivateAll;
            // Uses this instance's length as the count. Both instances build a six-entry array, so
            // the source always has enough elements.
            Array.Copy(other.killSoundEntIndex, this.killSoundEntIndex, this.killSoundEntIndex.Length);
            this.sentryDeployed = other.sentryDeployed;
            this.saberAnimLevel = other.saberAnimLevel;
            this.saberDrawAnimLevel = other.saberDrawAnimLevel;
            this.suicides = other.suicides;
            // This is the last assignment. A field missing from this list would keep its old value
            // after a copy while still being sent by Write.
            this.privateDuelTime = other.privateDuelTime;
        }
    }
}
