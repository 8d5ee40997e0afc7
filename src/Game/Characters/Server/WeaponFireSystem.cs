/*
 * Turns a player's fire input into server-side weapon effects, then runs the timed and contact
 * behaviour of the entities those shots leave behind. FireWeapon writes a view basis and muzzle
 * point into shared fields and dispatches on the held weapon to a per-weapon method. That method
 * spawns projectiles through MissileSystem, traces an instant hit, or places a mine or charge.
 * Spawned entities carry MissileThink, MissileTouch and MissileDie tags, and the constructor
 * registers this object as the MissileSystem callbacks. Later Think, Touch, Die and Pain calls
 * therefore come back here and switch on those tags to step each entity's state machine. Damage
 * goes through MissileSystem or ICombatWorld, and visual and sound feedback through IMissileEvents
 * and ICombatWorld.PlayEffect.
 */
using System;
using System.Collections.Generic;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Server
{
    /// <summary>
    /// Server-side weapon fire and missile think/touch callbacks.
    /// </summary>
    public sealed class WeaponFireSystem : IMissileCallbacks
    {
        /// <summary>
        /// Bryar pistol tuning. Alt fire turns hold time into a charge level, one level per
        /// k_BryarChargeUnit of elapsed Time, capped at k_BryarMaxCharge. That level then scales
        /// damage and hitbox size.
        /// </summary>
        private const float k_BryarPistolVel = 40.64f;
        private const int k_BryarPistolDamage = 10;
        private const float k_BryarChargeUnit = 200f;
        private const int k_BryarMaxCharge = 5;
        private const double k_BryarChargedDamageScale = 1.7;
        private const double k_BryarTapDamageScale = 1.5;
        private const float k_BryarAltSize = 1f;

        /// <summary>
        /// Blaster and bowcaster tuning. Spread values are offsets added to the pitch and yaw that
        /// VecToAngles returns. The bowcaster charge unit and cap pick how many bolts the
        /// multi-bolt shot fires, and each extra bolt lowers per-bolt damage by
        /// k_BowcasterDamageDropPerBolt.
        /// </summary>
        private const float k_BlasterSpread = 1.6f;
        private const float k_BlasterVelocity = 58.42f;
        private const int k_BlasterDamage = 20;
        private const int k_BowcasterDamage = 50;
        private const float k_BowcasterVelocity = 33.02f;
        private const float k_BowcasterSize = 2f;
        private const float k_BowcasterAltSpread = 5f;
        private const float k_BowcasterPitchSpreadScale = 0.2f;
        private const float k_BowcasterVelRange = 0.3f;
        private const float k_BowcasterChargeUnit = 200f;
        private const int k_BowcasterMaxCharge = 5;
        private const int k_BowcasterBounceCount = 3;
        private const int k_BowcasterDamageDropPerBolt = 5;

        /// <summary>
        /// Repeater tuning. The alt shot is a gravity projectile given upward lift and splash
        /// damage; the main shot is a plain bolt with random spread.
        /// </summary>
        private const float k_RepeaterSpread = 1.4f;
        private const int k_RepeaterDamage = 14;
        private const float k_RepeaterVelocity = 40.64f;
        private const float k_RepeaterAltSize = 3f;
        private const int k_RepeaterAltDamage = 60;
        private const int k_RepeaterAltSplashDamage = 60;
        private const float k_RepeaterAltSplashRadius = 3.2512f;
        private const float k_RepeaterAltVelocity = 27.94f;
        private const float k_RepeaterAltLift = 1.016f;

        /// <summary>
        /// DEMP2 primary bolt tuning; the alt-fire constants are grouped further down.
        /// </summary>
        private const int k_Demp2Damage = 35;
        private const float k_Demp2Velocity = 45.72f;
        private const float k_Demp2Size = 2f;

        /// <summary>
        /// Flechette primary tuning. Each shot spawns k_FlechetteShots bolts, and each bolt gets a
        /// random bounce count from Irand with these two bounds.
        /// </summary>
        private const int k_FlechetteShots = 5;
        private const float k_FlechetteSpread = 4f;
        private const int k_FlechetteDamage = 12;
        private const float k_FlechetteVel = 88.9f;
        private const float k_FlechetteSize = 1f;
        private const int k_FlechetteMinBounces = 5;
        private const int k_FlechetteBounceRange = 8;

        /// <summary>
        /// Stun baton trace geometry. The forward, right, range and eye-drop offsets are added
        /// straight to world positions, so they are in meters. The box size goes through BoxExtent,
        /// so it is a half-extent in game units. Electrify time is added to Time on the victim.
        /// </summary>
        private const int k_StunBatonDamage = 20;
        private const float k_StunBatonRange = 0.2032f;
        private const float k_StunBatonEyeDrop = 0.1524f;
        private const float k_StunBatonForward = 0.508f;
        private const float k_StunBatonRight = 0.1016f;
        private const float k_StunBatonBoxSize = 6f;
        private const int k_StunBatonElectrifyTime = 700;
        private const int k_PunchSoundVariants = 4;
        private const string k_PunchSoundPrefix = "sound/weapons/melee/punch";
        private const string k_StunHitEffect = "stunBaton/flesh_impact";

        /// <summary>
        /// Disruptor tuning. Alt-fire damage starts at k_DisruptorAltDamage minus
        /// k_DisruptorAltBaseCut and grows with charge. Charge thresholds decide whether the alt
        /// shot pierces once, twice or three times. Alt fire is only honoured when the shooter's
        /// zoomMode equals k_ZoomModeDisruptor.
        /// </summary>
        private const int k_DisruptorMainDamage = 30;
        private const int k_DisruptorAltDamage = 100;
        private const int k_DisruptorAltBaseCut = 30;
        private const int k_DisruptorAltTraces = 3;
        private const float k_DisruptorChargeUnit = 50f;
        private const int k_DisruptorFullCharge = 60;
        private const int k_DisruptorOneTraceCharge = 10;
        private const int k_DisruptorTwoTraceCharge = 20;
        private const float k_DisruptorShotRange = 208.0768f;
        private const int k_DisruptorMaxDodgeTraces = 10;
        private const int k_ZoomModeDisruptor = 1;

        /// <summary>
        /// Rocket launcher tuning. The lock constants gate homing on how long a lock was held. The
        /// turn, drunk and dive values shape each RocketThink step while the rocket homes.
        /// </summary>
        private const float k_RocketVelocity = 22.86f;
        private const int k_RocketDamage = 100;
        private const int k_RocketSplashDamage = 100;
        private const float k_RocketSplashRadius = 4.064f;
        private const float k_RocketSize = 3f;
        private const int k_RocketAltThinkTime = 100;
        private const float k_RocketAltSpeedScale = 0.5f;
        private const float k_RocketLockStepMs = 75f;
        private const int k_RocketLockSteps = 10;
        private const float k_RocketLockLost = -1f;
        private const int k_RocketLockNone = 32;
        private const int k_RocketFreeDelay = 10000;
        private const float k_RocketReverseTurn = 0.4f;
        private const float k_RocketSoftTurn = 0.5f;
        private const float k_RocketHardTurn = 0.9f;
        private const float k_RocketSoftTurnDot = 0.7f;
        private const float k_RocketDrunkScale = 0.25f;
        private const float k_RocketDrunkDecay = 0.9f;
        private const float k_RocketDiveDistance = 3.2512f;
        private const float k_RocketDiveStrength = 0.6f;

        /// <summary>
        /// Thermal detonator tuning. The velocity constant is in game units and is scaled by a
        /// charge fraction clamped to at least k_ThermalMinCharge. The fuse is k_ThermalTime,
        /// followed by a k_ThermalWarningTime warning phase.
        /// </summary>
        private const int k_ThermalDamage = 70;
        private const float k_ThermalSplashRadius = 3.2512f;
        private const int k_ThermalSplashDamage = 90;
        private const float k_ThermalVelocityUnits = 900f;
        private const float k_ThermalMinCharge = 0.15f;
        private const int k_ThermalTime = 3000;
        private const float k_ThermalSize = 3f;
        private const float k_ThermalLift = 3.0479999f;
        private const int k_ThermalWarningTime = 500;
        private const float k_ThermalExplosionLift = 0.2032f;

        private const string k_ThermalWarningSound = "sound/weapons/thermal/warning.wav";
        private const string k_ThermalLoopSound = "sound/weapons/thermal/thermloop.wav";

        /// <summary>
        /// DEMP2 alt-fire tuning. Charge sets both damage and how far the expanding shock reaches.
        /// k_Demp2ShockStepPerCharge widens the band just behind the shock front in which entities
        /// are hit again.
        /// </summary>
        private const int k_Demp2AltDamage = 8;
        private const float k_Demp2ChargeUnit = 700f;
        private const int k_Demp2MaxCharge = 3;
        private const float k_Demp2ChargeDamageScale = 0.8f;
        private const float k_Demp2AltRange = 104.0384f;
        private const float k_Demp2AltSplashRadius = 6.5024f;
        private const float k_Demp2ShockDurationMs = 800f;
        private const float k_Demp2ShockMaxRadius = 5.08f;
        private const float k_Demp2ShockChargeScale = 0.6f;
        private const float k_Demp2ShockStepPerCharge = 0.4064f;
        private const float k_Demp2KnockbackLift = 0.3048f;
        private const int k_Demp2ShockThinkTime = 50;

        /// <summary>
        /// Flechette alt-fire tuning. Each shot lobs k_FlechetteAltCount gravity bombs. Speed and
        /// lifetime are each a minimum plus a random share of a range.
        /// </summary>
        private const int k_FlechetteAltDamage = 60;
        private const int k_FlechetteAltSplashDamage = 60;
        private const float k_FlechetteAltSplashRadius = 3.2512f;
        private const float k_FlechetteAltMinVel = 17.78f;
        private const float k_FlechetteAltVelRange = 17.78f;
        private const int k_FlechetteAltMinLife = 1500;
        private const int k_FlechetteAltLifeRange = 2000;
        private const int k_FlechetteAltMass = 4;
        private const float k_FlechetteAltSize = 3f;
        private const int k_FlechetteAltBounceCount = 50;
        private const int k_FlechetteAltCount = 2;
        private const float k_FlechetteAltPitchRange = 4f;
        private const float k_FlechetteAltPitchBase = 8f;
        private const float k_FlechetteAltYawSpread = 2f;

        /// <summary>
        /// Laser trap tuning. k_MaxPlacedExplosives is the per-owner cap that LimitPlacedExplosives
        /// enforces for both trap and det pack classnames.
        /// </summary>
        private const string k_LaserTrapClassname = "laserTrap";
        private const int k_MaxPlacedExplosives = 9;
        private const int k_LaserTrapDamage = 100;
        private const float k_LaserTrapSplashRadius = 6.5024f;
        private const int k_LaserTrapSplashDamage = 105;
        private const float k_LaserTrapSize = 1.5f;
        private const int k_LaserTrapAltTime = 2000;
        private const int k_LaserTrapActivationDelay = 1000;
        private const int k_LaserTrapDelayTime = 50;
        private const int k_LaserTrapThinkTime = 50;
        private const int k_LaserTrapArmedHealth = 5;
        private const float k_LaserTrapBeamLength = 26.0096f;
        private const float k_LaserTrapThrowSpeed = 6.5024f;
        private const float k_LaserTrapAltThrowSpeed = 13.0048f;
        private const int k_ShotByPlayerZeroDivisor = 3;

        /// <summary>
        /// Sentinel values stored in a laser trap's time field. LaserTrapThink writes k_BeamTime,
        /// and LaserTrapExplode treats k_NoDirectionTime as "no effect direction".
        /// </summary>
        private const int k_BeamTime = -1;
        private const int k_NoDirectionTime = -2;

        private const string k_LaserTrapStickSound = "sound/weapons/laser_trap/stick.wav";
        private const string k_LaserTrapWarningSound = "sound/weapons/laser_trap/warning.wav";
        private const string k_TripMineExplosionEffect = "tripMine/explosion";
        private const string k_FlechetteExplosionEffect = "flechette/alt_blow";

        /// <summary>
        /// Det pack tuning. A stuck charge detonates on its own after k_DetPackLifetime. When shot,
        /// or when remotely triggered, it detonates after a short random delay instead.
        /// </summary>
        private const string k_DetPackClassname = "detpack";
        private const int k_DetPackDamage = 100;
        private const int k_DetPackSplashDamage = 200;
        private const float k_DetPackSplashRadius = 5.08f;
        private const float k_DetPackSize = 2f;
        private const float k_DetPackThrowSpeed = 7.62f;
        private const float k_DetPackMuzzlePullback = 0.1016f;
        private const int k_DetPackLifetime = 30000;
        private const int k_DetPackShotDelayMin = 50;
        private const int k_DetPackShotDelayRange = 100;
        private const int k_DetPackBlowDelayMin = 100;
        private const float k_DetPackBlowDelayRange = 200f;
        private const int k_DetPackStuckCount = -1;
        private const int k_DetPackBounceSteps = 10;
        private const float k_DetPackBounceStep = 0.1f;
        private const string k_DetPackStickSound = "sound/weapons/detpack/stick.wav";
        private const string k_DetPackWarningSound = "sound/weapons/detpack/warning.wav";
        private const string k_DetPackExplosionEffect = "detpack/explosion";

        /// <summary>
        /// Shared timing, lifetime, bounce and trace-mask values used by several weapons.
        /// </summary>
        private const int k_FrameTime = 100;
        private const int k_MissileLife = 10000;
        private const int k_DefaultBounceCount = 8;
        private const int k_ShotMask = 769;
        private const int k_BlockableMask = 262913;
        private const int k_TraceStartMask = 129;
        private const int k_SkySurfaceFlags = 524288;

        /// <summary>
        /// Sentinel entity numbers. Any trace entityNum at or above k_EntityNumWorld is treated as
        /// not a damageable entity.
        /// </summary>
        private const int k_EntityNumNone = 1023;
        private const int k_EntityNumWorld = 1022;

        /// <summary>
        /// Weapon ids written to MissileEntity.weapon and WeaponEvent.weapon. k_WeaponCount bounds
        /// the index accepted by CalcMuzzlePoint.
        /// </summary>
        private const int k_WeaponBryarPistol = 3;
        private const int k_WeaponBlaster = 4;
        private const int k_WeaponDisruptor = 5;
        private const int k_WeaponBowcaster = 6;
        private const int k_WeaponRepeater = 7;
        private const int k_WeaponDemp2 = 8;
        private const int k_WeaponFlechette = 9;
        private const int k_WeaponRocketLauncher = 10;
        private const int k_WeaponThermal = 11;
        private const int k_WeaponTripMine = 12;
        private const int k_WeaponDetPack = 13;
        private const int k_WeaponTurret = 15;
        private const int k_WeaponCount = 16;

        private readonly ICombatWorld m_World;
        private readonly IWeaponHost m_Host;
        private readonly IMissileEvents m_Events;
        private readonly MissileSystem m_Missiles;
        private readonly WeaponDataTable m_Weapons;
        /// <summary>
        /// Reusable scratch list for DEMP2_AltRadiusDamage, so the shock does not allocate a new
        /// list on every think.
        /// </summary>
        private readonly List<ICombatEntity> m_ShockTargets = new List<ICombatEntity>();
        /// <summary>
        /// Per-shot view basis and muzzle point. FireWeapon and DropDetPack fill these before any
        /// fire helper reads them, so a helper called without that setup would use the previous
        /// shot's values. DisruptorAltFire also moves m_Muzzle to each client it pierces.
        /// </summary>
        private Vector3 m_Forward;
        private Vector3 m_Right;
        private Vector3 m_Up;
        private Vector3 m_Muzzle;

        /// <summary>
        /// Requires all five collaborators and throws ArgumentNullException if any is null.
        /// </summary>
        public WeaponFireSystem(
            ICombatWorld world,
            IWeaponHost host,
            IMissileEvents events,
            MissileSystem missiles,
            WeaponDataTable weapons)
        {
            m_World = world ?? throw new ArgumentNullException(nameof(world));
            m_Host = host ?? throw new ArgumentNullException(nameof(host));
            m_Events = events ?? throw new ArgumentNullException(nameof(events));
            m_Missiles = missiles ?? throw new ArgumentNullException(nameof(missiles));
            m_Weapons = weapons ?? throw new ArgumentNullException(nameof(weapons));
            // Registers this instance as the MissileSystem callback target; this is how the Think,
            // Touch, Die and Pain dispatchers below get called.
            m_Missiles.Callbacks = this;
        }

        /// <summary>
        /// Spawns a turret bolt with the caller's damage, speed and means of death, using the
        /// standard blaster-bolt defaults from InitBlasterBolt.
        /// </summary>
        public MissileEntity FireTurretMissile(
            ICombatEntity ent,
            Vector3 start,
            Vector3 dir,
            bool altFire,
            int damage,
            float velocity,
            MeansOfDeath mod,
            int ignoreEntityNumber)
        {
            MissileEntity missile = m_Missiles.CreateMissile(start, dir, velocity, k_MissileLife, ent, altFire);
            missile.classname = "generic_proj";
            missile.weapon = k_WeaponTurret;
            InitBlasterBolt(missile, damage, mod);
            // Any value other than the none sentinel 1023 is stored plus one in passThroughNum.
            // For example, ignoring entity 5 stores 6.
            if (ignoreEntityNumber != k_EntityNumNone)
            {
                missile.passThroughNum = ignoreEntityNumber + 1;
            }

            return missile;
        }

        /// <summary>
        /// Same as the turret version but tagged as a Bryar pistol weapon, with no pass-through
        /// entity.
        /// </summary>
        public MissileEntity FireGenericBlasterMissile(
            ICombatEntity ent,
            Vector3 start,
            Vector3 dir,
            bool altFire,
            int damage,
            float velocity,
            MeansOfDeath mod)
        {
            MissileEntity missile = m_Missiles.CreateMissile(start, dir, velocity, k_MissileLife, ent, altFire);
            missile.classname = "generic_proj";
            missile.weapon = k_WeaponBryarPistol;
            InitBlasterBolt(missile, damage, mod);
            return missile;
        }

        /// <summary>
        /// Fixed-stat blaster bolt from an explicit start and direction. FireBlaster calls it with
        /// the shared muzzle, and it is public so other code can fire from its own points.
        /// </summary>
        public MissileEntity FireBlasterMissile(ICombatEntity ent, Vector3 start, Vector3 dir, bool altFire)
        {
            MissileEntity missile = m_Missiles.CreateMissile(start, dir, k_BlasterVelocity, k_MissileLife, ent, altFire);
            missile.classname = "blaster_proj";
            missile.weapon = k_WeaponBlaster;
            InitBlasterBolt(missile, k_BlasterDamage, MeansOfDeath.MOD_BLASTER);
            return missile;
        }

        /// <summary>
        /// Fires one Bryar bolt from the shared muzzle. Primary fire uses base damage; alt fire
        /// scales damage and hitbox by charge and stores the charge level in generic1.
        /// </summary>
        private void FireBryarPistol(ICombatEntity ent, bool altFire)
        {
            int damage = k_BryarPistolDamage;
            MissileEntity missile = m_Missiles.CreateMissile(m_Muzzle, m_Forward, k_BryarPistolVel, k_MissileLife, ent, altFire);
            missile.classname = "bryar_proj";
            missile.weapon = k_WeaponBryarPistol;

            if (altFire)
            {
                // ChargeCount is whole charge units since weaponChargeTime, clamped to 1..5. A tap
                // that reads 0 still counts as level 1, and a 650 hold reads 3.
                int charge = Mathf.Clamp(ChargeCount(ent.ps, k_BryarChargeUnit), 1, k_BryarMaxCharge);
                // Level 1 uses the tap scale 1.5 and higher levels use 1.7, both multiplied by the
                // level. Level 1 gives (int)(10*1.5)=15; level 3 gives (int)(10*5.1)=51; level 5
                // gives 85.
                damage = (int)(damage * (charge * (charge > 1 ? k_BryarChargedDamageScale : k_BryarTapDamageScale)));
                missile.generic1 = charge;
                // Box half-size in game units is level times 0.5; level 3 gives 1.5 units,
                // converted to meters by SetBox.
                SetBox(missile, k_BryarAltSize * (charge * 0.5f));
            }

            InitBlasterBolt(missile, damage, altFire ? MeansOfDeath.MOD_BRYAR_PISTOL_ALT : MeansOfDeath.MOD_BRYAR_PISTOL);
        }

        /// <summary>
        /// Fires one blaster bolt along the view direction. Random spread is added to pitch and yaw
        /// only on alt fire.
        /// </summary>
        private void FireBlaster(ICombatEntity ent, bool altFire)
        {
            Vector3 angles = VecToAngles(m_Forward);
            if (altFire)
            {
                angles.x += m_Missiles.Crandom() * k_BlasterSpread;
                angles.y += m_Missiles.Crandom() * k_BlasterSpread;
            }

            FireBlasterMissile(ent, m_Muzzle, AngleForward(angles), altFire);
        }

        /// <summary>
        /// Routes alt fire to BowcasterAltFire, the single bouncing bolt, and primary fire to
        /// BowcasterMainFire, the charged fan of bolts.
        /// </summary>
        private void FireBowcaster(ICombatEntity ent, bool altFire)
        {
            if (altFire)
            {
                BowcasterAltFire(ent);
                return;
            }

            BowcasterMainFire(ent);
        }

        /// <summary>
        /// Single large bolt at base velocity. The InitBlasterBolt defaults are set first and then
        /// overridden by the bowcaster bounce count.
        /// </summary>
        private void BowcasterAltFire(ICombatEntity ent)
        {
            MissileEntity missile = m_Missiles.CreateMissile(m_Muzzle, m_Forward, k_BowcasterVelocity, k_MissileLife, ent);
            missile.classname = "bowcaster_proj";
            missile.weapon = k_WeaponBowcaster;
            SetBox(missile, k_BowcasterSize);
            InitBlasterBolt(missile, k_BowcasterDamage, MeansOfDeath.MOD_BOWCASTER);
            missile.eFlags |= 16;
            // Must follow InitBlasterBolt, which would otherwise leave the default bounce count of
            // 8.
            missile.bounceCount = k_BowcasterBounceCount;
        }

        /// <summary>
        /// Fires a horizontal fan of bolts, one per odd charge level. Damage per bolt drops as the
        /// bolt count rises, and each bolt gets its own random speed and pitch jitter.
        /// </summary>
        private void BowcasterMainFire(ICombatEntity ent)
        {
            int charge = Mathf.Clamp(ChargeCount(ent.ps, k_BowcasterChargeUnit), 1, k_BowcasterMaxCharge);
            // Only odd bolt counts are fired: 2 becomes 1 and 4 becomes 3, so the fan always has a
            // centre bolt.
            if ((charge & 1) == 0)
            {
                charge -= 1;
            }

            // 1 bolt deals 50, 3 bolts deal 40 each, 5 bolts deal 30 each. The Mathf.Max guard
            // keeps the drop at zero even if charge were below 1.
            int damage = k_BowcasterDamage - (Mathf.Max(charge, 1) - 1) * k_BowcasterDamageDropPerBolt;

            for (int i = 0; i < charge; i++)
            {
                // Each bolt's speed is base velocity times (1 + Crandom*0.3), so speeds in one fan
                // differ.
                float vel = k_BowcasterVelocity * (m_Missiles.Crandom() * k_BowcasterVelRange + 1f);
                Vector3 angles = VecToAngles(m_Forward);
                angles.x += m_Missiles.Crandom() * k_BowcasterAltSpread * k_BowcasterPitchSpreadScale;
                // Yaw offset is centred on the view. With 3 bolts, i=0 subtracts 2.5-7.5=-5, i=1
                // subtracts 0 and i=2 subtracts 5, giving offsets +5, 0 and -5.
                angles.y -= (i + 0.5f) * k_BowcasterAltSpread - charge * 0.5f * k_BowcasterAltSpread;

                MissileEntity missile = m_Missiles.CreateMissile(m_Muzzle, AngleForward(angles), vel, k_MissileLife, ent, altFire: true);
                missile.classname = "bowcaster_alt_proj";
                missile.weapon = k_WeaponBowcaster;
                SetBox(missile, k_BowcasterSize);
                InitBlasterBolt(missile, damage, MeansOfDeath.MOD_BOWCASTER);
                // Overrides the default bounce count set by InitBlasterBolt, so fan bolts never
                // bounce.
                missile.bounceCount = 0;
            }
        }

        /// <summary>
        /// Primary fire always gets random pitch and yaw spread. Alt fire skips the spread and lobs
        /// the gravity projectile.
        /// </summary>
        private void FireRepeater(ICombatEntity ent, bool altFire)
        {
            if (altFire)
            {
                RepeaterAltFire(ent);
                return;
            }

            Vector3 angles = VecToAngles(m_Forward);
            angles.x += m_Missiles.Crandom() * k_RepeaterSpread;
            angles.y += m_Missiles.Crandom() * k_RepeaterSpread;
            RepeaterMainFire(ent, AngleForward(angles));
        }

        /// <summary>
        /// Plain repeater bolt along the given direction with the default blaster settings.
        /// </summary>
        private void RepeaterMainFire(ICombatEntity ent, Vector3 dir)
        {
            MissileEntity missile = m_Missiles.CreateMissile(m_Muzzle, dir, k_RepeaterVelocity, k_MissileLife, ent);
            missile.classname = "repeater_proj";
            missile.weapon = k_WeaponRepeater;
            InitBlasterBolt(missile, k_RepeaterDamage, MeansOfDeath.MOD_REPEATER);
        }

        /// <summary>
        /// Gravity-affected repeater projectile with a larger box, a direct hit plus splash, and
        /// its own splash means of death.
        /// </summary>
        private void RepeaterAltFire(ICombatEntity ent)
        {
            MissileEntity missile = m_Missiles.CreateMissile(m_Muzzle, m_Forward, k_RepeaterAltVelocity, k_MissileLife, ent, altFire: true);
            missile.classname = "repeater_alt_proj";
            missile.weapon = k_WeaponRepeater;
            SetBox(missile, k_RepeaterAltSize);
            // Switching to TR_GRAVITY and adding k_RepeaterAltLift to the vertical velocity makes
            // the shot arc upward before it falls.
            missile.pos.trType = TrajectoryType.TR_GRAVITY;
            missile.pos.trDelta.y += k_RepeaterAltLift;
            InitBlasterBolt(missile, k_RepeaterAltDamage, MeansOfDeath.MOD_REPEATER_ALT);
            missile.splashMethodOfDeath = MeansOfDeath.MOD_REPEATER_ALT_SPLASH;
            missile.splashDamage = k_RepeaterAltSplashDamage;
            missile.splashRadius = k_RepeaterAltSplashRadius;
        }

        /// <summary>
        /// Primary fire shoots a DEMP2 bolt; alt fire runs the charged expanding shock from
        /// DEMP2_AltFire.
        /// </summary>
        private void FireDEMP2(ICombatEntity ent, bool altFire)
        {
            if (altFire)
            {
                DEMP2_AltFire(ent);
                return;
            }

            DEMP2_MainFire(ent);
        }

        /// <summary>
        /// DEMP2 bolt with a larger box. Clip mask and bounce count are overridden after
        /// InitBlasterBolt, so this bolt uses the shot mask and never bounces.
        /// </summary>
        private void DEMP2_MainFire(ICombatEntity ent)
        {
            MissileEntity missile = m_Missiles.CreateMissile(m_Muzzle, m_Forward, k_Demp2Velocity, k_MissileLife, ent);
            missile.classname = "demp2_proj";
            missile.weapon = k_WeaponDemp2;
            SetBox(missile, k_Demp2Size);
            InitBlasterBolt(missile, k_Demp2Damage, MeansOfDeath.MOD_DEMP2);
            // Set after InitBlasterBolt, which had assigned the blockable mask; swapping the order
            // would undo this.
            missile.clipmask = k_ShotMask;
            missile.bounceCount = 0;
        }

        /// <summary>
        /// Primary fire spreads k_FlechetteShots bolts; alt fire throws the bouncing bombs.
        /// </summary>
        private void FireFlechette(ICombatEntity ent, bool altFire)
        {
            if (altFire)
            {
                FlechetteAltFire(ent);
                return;
            }

            FlechetteMainFire(ent);
        }

        /// <summary>
        /// Spawns five bolts from the same muzzle point, each with its own random bounce budget.
        /// </summary>
        private void FlechetteMainFire(ICombatEntity ent)
        {
            for (int i = 0; i < k_FlechetteShots; i++)
            {
                Vector3 angles = VecToAngles(m_Forward);
                // Bolt 0 always flies dead centre; only the remaining four get random pitch and
                // yaw spread.
                if (i != 0)
                {
                    angles.x += m_Missiles.Crandom() * k_FlechetteSpread;
                    angles.y += m_Missiles.Crandom() * k_FlechetteSpread;
                }

                MissileEntity missile = m_Missiles.CreateMissile(m_Muzzle, AngleForward(angles), k_FlechetteVel, k_MissileLife, ent);
                missile.classname = "flech_proj";
                missile.weapon = k_WeaponFlechette;
                SetBox(missile, k_FlechetteSize);
                InitBlasterBolt(missile, k_FlechetteDamage, MeansOfDeath.MOD_FLECHETTE);
                // Random bounce count between the two Irand bounds, replacing the default of 8 set
                // by InitBlasterBolt.
                missile.bounceCount = m_Missiles.Irand(k_FlechetteMinBounces, k_FlechetteBounceRange);
                missile.eFlags |= 2;
            }
        }

        /// <summary>
        /// Short box-trace melee hit. It starts just below eye height, slightly forward and to the
        /// right. When it hits a damageable entity that no duel rule shields, it plays an impact
        /// effect and a punch sound, deals damage and electrifies a client target.
        /// </summary>
        private void FireStunBaton(ICombatEntity ent, bool alt_fire)
        {
            PlayerState ps = ent.ps;
            Vector3 start = ps.origin;
            // viewheight is in game units and converted to meters; the eye drop, forward and right
            // offsets are already meters.
            start.y += Jk2Units.ToMeters(ps.viewheight) - k_StunBatonEyeDrop;
            start += m_Forward * k_StunBatonForward;
            start += m_Right * k_StunBatonRight;
            Vector3 end = start + m_Forward * k_StunBatonRange;
            Vector3 extent = BoxExtent(k_StunBatonBoxSize);
            // The trace ignores the shooter's own entity number. The box half-extent is 6 units on
            // each axis, converted to meters.
            PmoveTrace tr = m_Missiles.Trace(start, -extent, extent, end, ent.EntityNumber, k_ShotMask);
            // A miss, or a hit on the world (entity number 1022 or 1023), ends the swing with no
            // effect or sound.
            if (tr.entityNum >= k_EntityNumWorld)
            {
                return;
            }

            MissileSystem.TraceEntity traceEnt = m_Missiles.ResolveEntity(tr.entityNum);
            if (!m_Missiles.TakesDamage(traceEnt))
            {
                return;
            }

            // A player in a duel can only be hit by their duel partner, and a dueling attacker can
            // only hit their partner. Either mismatch cancels the swing silently.
            if (traceEnt.client is ICombatEntity target)
            {
                PlayerState targetPs = target.ps;
                if ((targetPs.duelInProgress && targetPs.duelIndex != ent.EntityNumber)
                    || (ps.duelInProgress && ps.duelIndex != traceEnt.number))
                {
                    return;
                }
            }

            m_World.PlayEffect(k_StunHitEffect, tr.endpos, EffectDirection(tr.planeNormal));
            // Picks one of four punch sound variants by appending Irand(1, 4) to the sound path
            // prefix.
            m_Events.PlaySoundAtPosition(tr.endpos, k_PunchSoundPrefix + m_Missiles.Irand(1, k_PunchSoundVariants));
            m_Missiles.Damage(
                traceEnt,
                ent,
                m_Forward,
                tr.endpos,
                k_StunBatonDamage,
                1028,
                MeansOfDeath.MOD_STUN_BATON);
            // Only client targets get electrified, until Time plus k_StunBatonElectrifyTime;
            // non-client entities just take the damage.
            if (traceEnt.client is ICombatEntity targetClient)
            {
                targetClient.ps.electrifyTime = Time + k_StunBatonElectrifyTime;
            }
        }

        /// <summary>
        /// Shared defaults for bolt-type projectiles. Callers that need a different clip mask or
        /// bounce count must assign it after this call, because this overwrites both.
        /// </summary>
        private static void InitBlasterBolt(MissileEntity missile, int damage, MeansOfDeath mod)
        {
            missile.damage = damage;
            missile.dflags = 128;
            missile.methodOfDeath = mod;
            missile.clipmask = k_BlockableMask;
            missile.bounceCount = k_DefaultBounceCount;
        }

        /// <summary>
        /// Alt fire counts only while the shooter is zoomed in disruptor mode; otherwise an alt
        /// press fires the primary shot.
        /// </summary>
        private void FireDisruptor(ICombatEntity ent, bool altFire)
        {
            if (ent.ps.zoomMode != k_ZoomModeDisruptor)
            {
                altFire = false;
            }

            if (altFire)
            {
                DisruptorAltFire(ent);
                return;
            }

            DisruptorMainFire(ent);
        }

        /// <summary>
        /// Instant-hit primary shot from the eye along the view direction. Up to 10 traces let the
        /// shot pass duelists and dodging targets, restarting from each endpos and ignoring the
        /// entity just passed. It ends on a saber block, a sky surface, a damaging hit or a miss
        /// effect.
        /// </summary>
        private void DisruptorMainFire(ICombatEntity ent)
        {
            Vector3 start = ent.EyePosition;
            Vector3 end = start + m_Forward * k_DisruptorShotRange;
            int passEntityNumber = ent.EntityNumber;
            PmoveTrace tr = default;
            MissileSystem.TraceEntity traceEnt = default;

            // Each pass-through re-traces from the previous endpos with that entity ignored. If
            // all 10 traces pass through, tr holds the last result and the loop falls through to
            // the normal shot handling.
            for (int dodgeCount = 0; dodgeCount < k_DisruptorMaxDodgeTraces; dodgeCount++)
            {
                tr = m_Missiles.Trace(start, Vector3.zero, Vector3.zero, end, passEntityNumber, k_ShotMask);
                traceEnt = m_Missiles.ResolveEntity(tr.entityNum);

                if (IsShotPassingThrough(ent, in traceEnt, in tr))
                {
                    start = tr.endpos;
                    passEntityNumber = tr.entityNum;
                    continue;
                }

                // A high-level saber block consumes the shot: the beam event is emitted to the
                // block point with a block effect, and no damage is dealt.
                if (IsShotBlockedBySaber(in traceEnt, in tr, MeansOfDeath.MOD_DISRUPTOR))
                {
                    DisruptorShotEvent(EntityEvent.EV_DISRUPTOR_MAIN_SHOT, ent, tr.endpos, false, k_EntityNumNone);
                    SaberBlockEvent(in tr);
                    return;
                }

                break;
            }

            // The beam event from m_Muzzle to the final endpos is sent for every unblocked shot,
            // including ones that end in the sky.
            DisruptorShotEvent(EntityEvent.EV_DISRUPTOR_MAIN_SHOT, ent, tr.endpos, false, k_EntityNumNone);

            // Hitting a sky surface shows only the beam, with no impact effect and no damage.
            if ((tr.surfaceFlags & k_SkySurfaceFlags) != 0)
            {
                return;
            }

            // Damage is dealt only to a real entity (below 1022) that takes damage. The hit
            // event's flags record whether that entity is a client.
            if (tr.entityNum < k_EntityNumWorld && m_Missiles.TakesDamage(traceEnt))
            {
                m_Missiles.Damage(
                    traceEnt,
                    ent,
                    m_Forward,
                    tr.endpos,
                    k_DisruptorMainDamage,
                    0,
                    MeansOfDeath.MOD_DISRUPTOR);
                TempEntity(EntityEvent.EV_DISRUPTOR_HIT, tr.endpos, tr.planeNormal, traceEnt.client != null ? WeaponEventFlags.HitClient : WeaponEventFlags.None);
                return;
            }

            TempEntity(EntityEvent.EV_DISRUPTOR_SNIPER_MISS, tr.endpos, tr.planeNormal, WeaponEventFlags.HitClient);
        }

        /// <summary>
        /// Charged piercing shot. Hold time sets damage and how many traces it may use, from 1 to
        /// 3. Each client hit is damaged and the next trace continues from that hit. A non-client
        /// hit, a miss, a saber block or a sky surface ends the shot.
        /// </summary>
        public void DisruptorAltFire(ICombatEntity ent)
        {
            // Base damage before charge is 100 minus 30, so 70.
            int damage = k_DisruptorAltDamage - k_DisruptorAltBaseCut;
            Vector3 start = ent.EyePosition;
            bool watertrace = true;
            bool fullCharge = false;

            // Charge is counted in units of 50 and doubled. 400 of hold gives 8*2=16, and 1500 or
            // more reaches 60, which caps the count and marks a full charge.
            int count = ChargeCount(ent.ps, k_DisruptorChargeUnit) * 2;
            if (count < 1)
            {
                count = 1;
            }
            else if (count >= k_DisruptorFullCharge)
            {
                count = k_DisruptorFullCharge;
                fullCharge = true;
            }

            // Count below 10 allows 1 trace, below 20 allows 2, and otherwise 3. The example count
            // of 16 gives 2 traces.
            int numTraces = k_DisruptorAltTraces;
            if (count < k_DisruptorOneTraceCharge)
            {
                numTraces = 1;
            }
            else if (count < k_DisruptorTwoTraceCharge)
            {
                numTraces = 2;
            }

            // Final damage is 70 plus the count. The 16 example deals 86 and a full charge deals
            // 130.
            damage += count;

            int tracePassEntityNumber = ent.EntityNumber;
            // Every trace counts toward numTraces, including ones spent passing through a duelist
            // or dodging target.
            for (int traceCount = 0; traceCount < numTraces; traceCount++)
            {
                Vector3 end = start + m_Forward * k_DisruptorShotRange;
                PmoveTrace tr = m_Missiles.Trace(start, Vector3.zero, Vector3.zero, end, tracePassEntityNumber, k_ShotMask);
                // Once a trace ends on a sky surface, watertrace stays false. The shot event still
                // fires, then the loop stops before dealing damage.
                if ((tr.surfaceFlags & k_SkySurfaceFlags) != 0)
                {
                    watertrace = false;
                }

                MissileSystem.TraceEntity traceEnt = m_Missiles.ResolveEntity(tr.entityNum);
                // A passing-through target is skipped: the next trace restarts at its endpos and
                // ignores that entity.
                if (IsShotPassingThrough(ent, in traceEnt, in tr))
                {
                    tracePassEntityNumber = tr.entityNum;
                    start = tr.endpos;
                    continue;
                }

                if (IsShotBlockedBySaber(in traceEnt, in tr, MeansOfDeath.MOD_DISRUPTOR_SNIPER))
                {
                    DisruptorShotEvent(EntityEvent.EV_DISRUPTOR_SNIPER_SHOT, ent, tr.endpos, fullCharge, k_EntityNumNone);
                    SaberBlockEvent(in tr);
                    return;
                }

                bool takesDamage = m_Missiles.TakesDamage(traceEnt);
                // A client counts as a pierce target only when the trace did not end in sky and
                // the client takes damage. Its entity number goes into the shot event's
                // otherEntityNum.
                bool damageClient = watertrace && takesDamage && traceEnt.client != null;
                DisruptorShotEvent(
                    EntityEvent.EV_DISRUPTOR_SNIPER_SHOT,
                    ent,
                    tr.endpos,
                    fullCharge,
                    damageClient ? traceEnt.number : k_EntityNumNone);

                if (!watertrace)
                {
                    break;
                }

                // A hit on anything other than a damageable client ends the shot. Damageable
                // non-clients take one hit; non-damageable hits without a world entity get a miss
                // effect; world hits get neither.
                if (!damageClient)
                {
                    if (takesDamage)
                    {
                        m_Missiles.Damage(
                            traceEnt,
                            ent,
                            m_Forward,
                            tr.endpos,
                            damage,
                            4,
                            MeansOfDeath.MOD_DISRUPTOR_SNIPER);
                        TempEntity(EntityEvent.EV_DISRUPTOR_HIT, tr.endpos, tr.planeNormal);
                    }
                    else if (traceEnt.worldEntity == null)
                    {
                        TempEntity(EntityEvent.EV_DISRUPTOR_SNIPER_MISS, tr.endpos, tr.planeNormal);
                    }

                    return;
                }

                // Client hits go through SniperDamage, which can freeze the victim's pose on a
                // full-charge kill.
                SniperDamage(ent, traceEnt.client, in tr, damage, fullCharge);
                TempEntity(
                    EntityEvent.EV_DISRUPTOR_HIT,
                    tr.endpos,
                    tr.planeNormal,
                    WeaponEventFlags.HitClient);
                // Moving the muzzle makes the next trace's shot event draw its beam from this
                // victim rather than from the gun.
                m_Muzzle = tr.endpos;
                start = tr.endpos;
                tracePassEntityNumber = tr.entityNum;
            }
        }

        /// <summary>
        /// Deals sniper damage to a client. It first captures the victim's animations and view
        /// angles, because the damage call may change them. If that call kills a living target and
        /// the shot was fully charged, it restores them, sets an extra eFlags bit, records the hit
        /// location, clears the body's contents and stops its motion.
        /// </summary>
        private void SniperDamage(ICombatEntity ent, ICombatEntity target, in PmoveTrace tr, int damage, bool fullCharge)
        {
            PlayerState targetPs = target.ps;
            int oldHealth = target.Health;
            int legsAnim = targetPs.legsAnim;
            int torsoAnim = targetPs.torsoAnim;
            Vector3 viewangles = targetPs.viewangles;

            m_World.Damage(
                new DamageRequest
                {
                    target = target,
                    attacker = ent,
                    direction = m_Forward,
                    point = tr.endpos,
                    damage = damage,
                    dflags = 4,
                    mod = MeansOfDeath.MOD_DISRUPTOR_SNIPER
                });

            // Requires the victim to be alive before the hit (oldHealth > 0), so an already-dead
            // body is never given the frozen-pose treatment again.
            if (oldHealth > 0 && target.Health <= 0 && fullCharge)
            {
                targetPs.viewangles = viewangles;
                targetPs.eFlags |= 33554432;
                targetPs.lastHitLoc = tr.endpos;
                targetPs.legsAnim = legsAnim;
                targetPs.torsoAnim = torsoAnim;
                m_Host.ClearContents(target);
                targetPs.velocity = Vector3.zero;
            }
        }

        /// <summary>
        /// True when the shot should continue past this client instead of hitting it: the client is
        /// dueling someone other than the shooter, or the host's Jedi dodge check succeeds at the
        /// hit location. Non-client hits never pass through.
        /// </summary>
        private bool IsShotPassingThrough(ICombatEntity ent, in MissileSystem.TraceEntity traceEnt, in PmoveTrace tr)
        {
            if (!(traceEnt.client is ICombatEntity target))
            {
                return false;
            }

            if (target.ps.duelInProgress && target.ps.duelIndex != ent.EntityNumber)
            {
                return true;
            }

            return m_Host.Jedi_DodgeEvasion(target, ent, in tr, m_Host.GetHitLocation(target, tr.endpos));
        }

        /// <summary>
        /// Only clients whose saber-defend force level is at least 3 can block, and only when the
        /// host's SaberCanBlock agrees for a projectile at the trace endpoint.
        /// </summary>
        private bool IsShotBlockedBySaber(in MissileSystem.TraceEntity traceEnt, in PmoveTrace tr, MeansOfDeath mod)
        {
            return traceEnt.client is ICombatEntity target
                   && target.ps.fd.forcePowerLevel[(int)ForcePower.FP_SABERDEFEND] >= 3
                   && m_Host.SaberCanBlock(target, tr.endpos, 0, mod, projectile: true, attackStr: 0);
        }

        /// <summary>
        /// Sends a disruptor beam event from m_Muzzle to endpos, tagged with the shooter's entity
        /// number. FullCharge is added to the flags only when requested; AltFire is always present.
        /// </summary>
        private void DisruptorShotEvent(EntityEvent entityEvent, ICombatEntity ent, Vector3 endpos, bool fullCharge, int otherEntityNum)
        {
            m_Events.WeaponEvent(
                new WeaponEvent
                {
                    entityEvent = (ushort)entityEvent,
                    origin = endpos,
                    origin2 = m_Muzzle,
                    weapon = k_WeaponDisruptor,
                    flags = WeaponEventFlags.AltFire | (fullCharge ? WeaponEventFlags.FullCharge : WeaponEventFlags.None),
                    otherEntityNum = (ushort)otherEntityNum,
                    parameter = ent.EntityNumber
                });
        }

        /// <summary>
        /// Block effect at the trace endpoint. A zero plane normal is replaced by the fallback
        /// direction.
        /// </summary>
        private void SaberBlockEvent(in PmoveTrace tr)
        {
            m_Events.TempEntityEvent(EntityEvent.EV_SABER_BLOCK, tr.endpos, EffectDirection(tr.planeNormal));
        }

        /// <summary>
        /// Fires a rocket, at half speed for alt fire. If the shooter holds a lock that has lasted
        /// long enough on a living non-teammate, the rocket switches to homing via rocketThink. Any
        /// lock state is cleared after firing, whether or not it produced homing.
        /// </summary>
        private void FireRocket(ICombatEntity ent, bool altFire)
        {
            PlayerState ps = ent.ps;
            float velocity = altFire ? k_RocketVelocity * k_RocketAltSpeedScale : k_RocketVelocity;
            MissileEntity missile = m_Missiles.CreateMissile(m_Muzzle, m_Forward, velocity, k_MissileLife, ent, altFire);

            // rocketLockIndex equal to 32 means no lock; any other value is the locked entity's
            // number.
            if (ps.rocketLockIndex != k_RocketLockNone)
            {
                float lockTime = ps.rocketLockTime;
                // A lock flagged as lost (-1) falls back to the time it was last valid. If that
                // time is also -1, the check below rejects the lock.
                if (lockTime == k_RocketLockLost)
                {
                    lockTime = ps.rocketLastValidTime;
                }

                // Homing needs 10 whole 75-steps since the lock time. Locked at 1000, a rocket
                // fired at 1800 gives 800/75 → 10 and homes; fired at 1700 it gives 9 and flies
                // straight.
                int timePassed = (int)Mathf.Max((Time - lockTime) / k_RocketLockStepMs, 0f);
                if (timePassed >= k_RocketLockSteps && lockTime != k_RocketLockLost)
                {
                    // enemy is stored even when the target turns out to be dead or a teammate, but
                    // in those cases no think is set, so the rocket never steers.
                    ICombatEntity target = m_World.GetEntity(ps.rocketLockIndex);
                    missile.enemy = target;
                    if (target != null && target.Health > 0 && !m_Host.OnSameTeam(ent, target))
                    {
                        missile.think = MissileThink.rocketThink;
                        missile.nextthink = Time + k_RocketAltThinkTime;
                    }
                }

                // Lock state is reset whenever a lock index was present, so the next rocket needs
                // a fresh lock.
                ps.rocketLockIndex = k_RocketLockNone;
                ps.rocketLockTime = 0f;
                ps.rocketTargetTime = 0f;
            }

            missile.classname = "rocket_proj";
            missile.weapon = k_WeaponRocketLauncher;
            SetBox(missile, k_RocketSize);
            missile.damage = k_RocketDamage;
            missile.dflags = 128;
            missile.methodOfDeath = altFire ? MeansOfDeath.MOD_ROCKET_HOMING : MeansOfDeath.MOD_ROCKET;
            missile.splashMethodOfDeath = altFire ? MeansOfDeath.MOD_ROCKET_HOMING_SPLASH : MeansOfDeath.MOD_ROCKET_SPLASH;
            missile.clipmask = k_ShotMask;
            missile.splashDamage = k_RocketSplashDamage;
            missile.splashRadius = k_RocketSplashRadius;
            missile.bounceCount = 0;
        }

        /// <summary>
        /// One homing step, repeated every 100 while the enemy lives. It aims at the enemy's
        /// bounding-box centre, blends that direction into movedir with a strength chosen by the
        /// angle, and adds decaying random wobble. Near the target it adds a downward dive, then
        /// rebases the trajectory at the current position. A dead or missing enemy schedules the
        /// rocket to be freed after 10000.
        /// </summary>
        private void RocketThink(MissileEntity ent)
        {
            ICombatEntity enemy = ent.enemy;
            if (enemy == null || enemy.Health < 1)
            {
                ent.nextthink = Time + k_RocketFreeDelay;
                ent.think = MissileThink.G_FreeEntity;
                return;
            }

            // An enemy that exists but is not in use leaves the current course unchanged, though
            // the rocket keeps thinking.
            if (enemy.IsInUse)
            {
                m_Host.GetBounds(enemy, out Vector3 mins, out Vector3 maxs);
                Vector3 origin = enemy.ps.origin;
                // Raises the aim point from the origin to the middle of the enemy's bounds on the
                // vertical (y) axis.
                origin.y += (mins.y + maxs.y) * 0.5f;

                Vector3 targetdir = origin - ent.currentOrigin;
                PmoveMath.VectorNormalize(ref targetdir);

                float speed = k_RocketVelocity;
                Vector3 movedir;
                float dot = Vector3.Dot(targetdir, ent.movedir);
                // Target behind the rocket: it swings sideways toward the target's side by 0.4,
                // averages the vertical components of the two directions, and flies at half speed.
                if (dot < 0f)
                {
                    Vector3 right = QuakeCross(ent.movedir, Vector3.up);
                    float side = Vector3.Dot(targetdir, right);
                    movedir = ent.movedir + right * (side > 0f ? k_RocketReverseTurn : -k_RocketReverseTurn);
                    movedir.y = (targetdir.y + ent.movedir.y) * 0.5f;
                    speed *= k_RocketAltSpeedScale;
                }
                else if (dot < k_RocketSoftTurnDot)
                {
                    movedir = ent.movedir + targetdir * k_RocketSoftTurn;
                }
                else
                {
                    movedir = ent.movedir + targetdir * k_RocketHardTurn;
                }

                // Wobble is scaled by the rocket's random field, which shrinks by 0.9 each think.
                // After 10 thinks it is about 0.35 of its start value.
                movedir.x += m_Missiles.Crandom() * ent.random * k_RocketDrunkScale;
                movedir.y += m_Missiles.Crandom() * ent.random * k_RocketDrunkScale;
                movedir.z += m_Missiles.Crandom() * ent.random * k_RocketDrunkScale;
                ent.random *= k_RocketDrunkDecay;

                float distance = Vector3.Distance(ent.currentOrigin, origin);
                // Within 3.2512 the rocket dips downward, by 0.6 times how far inside that
                // distance it is. At 1.6256 the push is 0.3.
                if (distance < k_RocketDiveDistance)
                {
                    movedir.y -= (1f - distance / k_RocketDiveDistance) * k_RocketDiveStrength;
                }

                PmoveMath.VectorNormalize(ref movedir);
                // Speed written to trDelta is half of speed: 11.43 normally and 5.715 while
                // turning around from behind.
                ent.pos.trDelta = movedir * (speed * 0.5f);
                ent.movedir = movedir;
                // Rebasing trBase and trTime to now makes the new trDelta apply from the rocket's
                // current position, not from its launch point.
                ent.pos.trBase = ent.currentOrigin;
                ent.pos.trTime = Time;
            }

            ent.nextthink = Time + k_RocketAltThinkTime;
        }

        /// <summary>
        /// Throws a gravity grenade. Hold time sets throw speed, and a fuse stored in bolt_Head
        /// triggers detonation. The grenade is spawned directly instead of through CreateMissile,
        /// so every trajectory and damage field is set here. The start point is pulled back toward
        /// the thrower's eye when a wall is in the way.
        /// </summary>
        public MissileEntity FireThermalDetonator(ICombatEntity ent, bool altFire)
        {
            Vector3 start = m_Muzzle;

            MissileEntity thermal = m_Missiles.Spawn();
            thermal.physicsObject = true;
            thermal.classname = "thermal_detonator";
            // thermalThinkStandard runs every frame, because nextthink is set to Time, and moves
            // the grenade until the fuse expires.
            thermal.think = MissileThink.thermalThinkStandard;
            thermal.nextthink = Time;
            thermal.touch = MissileTouch.touch_NULL;
            SetBox(thermal, k_ThermalSize);
            thermal.clipmask = k_ShotMask;

            // Uses the grenade's own box, so the start point is clamped against walls between eye
            // and muzzle.
            TraceSetStart(ent, ref start, thermal.mins, thermal.maxs);

            // Charge is hold time over 900, clamped to 0.15..1. A 450 hold gives 0.5, which
            // becomes 450 game units of speed, converted to meters.
            float charge = (Time - ent.ps.weaponChargeTime) / k_ThermalVelocityUnits;
            charge = Mathf.Clamp(charge, k_ThermalMinCharge, 1f);

            // bolt_Head holds the fuse deadline here, not a body-part position;
            // ThermalThinkStandard compares it with Time.
            thermal.bolt_Head = Time + k_ThermalTime;

            thermal.pos.trType = TrajectoryType.TR_GRAVITY;
            thermal.parent = ent;
            thermal.ownerNum = ent.EntityNumber;
            thermal.pos.trDelta = m_Forward * Jk2Units.ToMeters(k_ThermalVelocityUnits * charge);

            // A thrower with non-negative health adds upward lift.
            if (ent.Health >= 0)
            {
                thermal.pos.trDelta.y += k_ThermalLift;
            }

            // Primary throws set an extra eFlags bit that alt throws do not.
            if (!altFire)
            {
                thermal.eFlags |= 32;
            }

            thermal.loopSound = k_ThermalLoopSound;
            thermal.damage = k_ThermalDamage;
            thermal.dflags = 0;
            thermal.splashDamage = k_ThermalSplashDamage;
            thermal.splashRadius = k_ThermalSplashRadius;
            thermal.methodOfDeath = MeansOfDeath.MOD_THERMAL;
            thermal.splashMethodOfDeath = MeansOfDeath.MOD_THERMAL_SPLASH;
            thermal.eType = EntityType.ET_MISSILE;
            thermal.weapon = k_WeaponThermal;

            thermal.pos.trTime = Time;
            thermal.pos.trBase = start;
            thermal.currentOrigin = start;
            thermal.pos2 = start;

            // Initial bounceCount is the negated flechette minimum bounce constant, -5.
            thermal.bounceCount = -k_FlechetteMinBounces;

            return thermal;
        }

        /// <summary>
        /// While the fuse is running, it advances physics through RunObject every frame. Once Time
        /// passes bolt_Head it switches to the explode think on the same frame.
        /// </summary>
        private void ThermalThinkStandard(MissileEntity ent)
        {
            if (ent.bolt_Head < Time)
            {
                ent.think = MissileThink.thermalDetonatorExplode;
                ent.nextthink = Time;
            }
            else
            {
                m_Missiles.RunObject(ent);
                ent.nextthink = Time;
            }
        }

        /// <summary>
        /// Two-stage detonation. The first call, with count 0, plays the warning sound, extends the
        /// fuse by 500 and returns to the standard think. The second call explodes. So the total
        /// delay is about 3000 plus 500.
        /// </summary>
        private void ThermalDetonatorExplode(MissileEntity ent)
        {
            if (ent.count == 0)
            {
                m_Missiles.Sound(ent, k_ThermalWarningSound);
                ent.count = 1;
                ent.bolt_Head = Time + k_ThermalWarningTime;
                ent.think = MissileThink.thermalThinkStandard;
                ent.nextthink = Time;
                return;
            }

            // The explosion point is the trajectory position now, lifted by 0.2032 so the blast
            // does not sit flush with the floor surface.
            Vector3 origin = ent.pos.EvaluateTrajectory(Time);
            origin.y += k_ThermalExplosionLift;
            m_Missiles.SetOrigin(ent, origin);
            ent.eType = EntityType.ET_GENERAL;
            m_Missiles.AddEvent(ent, EntityEvent.EV_MISSILE_MISS, Vector3.up);
            // Only splash damage is applied here, attributed to the thrower; the grenade's direct
            // damage value is not used in this path.
            m_Missiles.RadiusDamage(ent.currentOrigin, ent.parent, ent.splashDamage, ent.splashRadius, null, ent, ent.splashMethodOfDeath);
            m_Missiles.FreeEntity(ent);
        }

        /// <summary>
        /// Traces up to 104.0384 along the view and drops a stationary shock entity at the hit
        /// point. Its damage and reach depend on charge, and its think starts the expanding shock
        /// on the next frame.
        /// </summary>
        private void DEMP2_AltFire(ICombatEntity ent)
        {
            Vector3 start = m_Muzzle;
            Vector3 end = start + m_Forward * k_Demp2AltRange;
            // Charge steps every 700. Count clamps to 1..3, and damage is 8 times max(count*0.8,
            // 1): level 1 gives 8, level 2 gives 12, level 3 gives (int)19.2=19.
            int charge = ChargeCount(ent.ps, k_Demp2ChargeUnit);
            int count = Mathf.Clamp(charge, 1, k_Demp2MaxCharge);
            float scale = Mathf.Max(count * k_Demp2ChargeDamageScale, 1f);
            int damage = (int)(k_Demp2AltDamage * scale);
            // A release before one full charge step deals exactly 1 damage, even though count was
            // clamped to 1.
            if (charge == 0)
            {
                damage = 1;
            }

            PmoveTrace tr = m_Missiles.Trace(start, Vector3.zero, Vector3.zero, end, ent.EntityNumber, k_ShotMask);
            MissileEntity missile = m_Missiles.Spawn();
            m_Missiles.SetOrigin(missile, tr.endpos);
            // pos1 temporarily holds the surface normal, which DEMP2_AltDetonate turns into the
            // effect direction.
            missile.pos1 = tr.planeNormal;
            // count keeps the clamped charge level for the effect size and for the shock radius in
            // DEMP2_AltRadiusDamage.
            missile.count = count;
            missile.classname = "demp2_alt_proj";
            missile.weapon = k_WeaponDemp2;
            missile.think = MissileThink.DEMP2_AltDetonate;
            missile.nextthink = Time;
            missile.damage = damage;
            missile.splashDamage = damage;
            missile.methodOfDeath = MeansOfDeath.MOD_DEMP2;
            missile.splashMethodOfDeath = MeansOfDeath.MOD_DEMP2;
            missile.splashRadius = k_Demp2AltSplashRadius;
            missile.ownerNum = ent.EntityNumber;
            missile.dflags = 128;
            missile.clipmask = k_BlockableMask;
            missile.bounceCount = 0;
        }

        /// <summary>
        /// Plays the shock effect, with a size parameter of twice the charge level, and starts the
        /// expansion. bolt_Head is reset as the start time and bolt_LArm as the radius already
        /// swept.
        /// </summary>
        private void DEMP2_AltDetonate(MissileEntity ent)
        {
            m_Missiles.SetOrigin(ent, ent.currentOrigin);
            ent.pos1 = EffectDirection(ent.pos1);
            TempEntity(EntityEvent.EV_PLAY_EFFECT, ent.currentOrigin, ent.pos1, WeaponEventFlags.AltFire, ent.count * 2, weapon: k_WeaponDemp2);
            // bolt_Head and bolt_LArm are reused as shock start time and previous radius;
            // DEMP2_AltRadiusDamage depends on both.
            ent.bolt_Head = Time;
            ent.bolt_LArm = 0f;
            ent.nextthink = Time + k_Demp2ShockThinkTime;
            ent.think = MissileThink.DEMP2_AltRadiusDamage;
            ent.eType = EntityType.ET_GENERAL;
        }

        /// <summary>
        /// Expanding shock, run every 50. The radius grows with the cube of elapsed time over 800
        /// and is scaled by charge. Each step damages eligible entities between a band just inside
        /// the previous radius and the new radius. The entity is freed once progress reaches 1, or
        /// at once if its owner is gone.
        /// </summary>
        private void DEMP2_AltRadiusDamage(MissileEntity ent)
        {
            // Damage is credited to the owner, so a missing or unused owner ends the shock right
            // away without dealing damage.
            ICombatEntity owner = m_World.GetEntity(ent.ownerNum);
            if (owner == null || !owner.IsInUse)
            {
                ent.think = MissileThink.G_FreeEntity;
                ent.nextthink = Time;
                return;
            }

            // Cubing makes the shock start slow and accelerate. At 400 of 800, progress is 0.125;
            // at level 3 the full radius is 5.08*1.8=9.144, so the radius is then about 1.143.
            float progress = (Time - ent.bolt_Head) / k_Demp2ShockDurationMs;
            progress *= progress * progress;
            float maxRadius = progress
                              * k_Demp2ShockMaxRadius
                              * Mathf.Max(ent.count * k_Demp2ShockChargeScale, 1f);

            // Iterates a copy of the world entity list, so the loop is not disturbed if Damage
            // changes that list.
            m_ShockTargets.Clear();
            IReadOnlyList<ICombatEntity> entities = m_World.Entities;
            for (int i = 0; i < entities.Count; i++)
            {
                m_ShockTargets.Add(entities[i]);
            }

            for (int i = 0; i < m_ShockTargets.Count; i++)
            {
                ICombatEntity entity = m_ShockTargets[i];
                if (!entity.IsInUse || !m_Host.TakesDamage(entity))
                {
                    continue;
                }

                float dist = ShockDistance(ent.currentOrigin, entity);
                // Skips entities outside the new radius, entities deeper than 0.4064*count inside
                // the previous radius, and the owner. At level 1, going from radius 2.0 to 2.5, an
                // entity at 1.7 is hit again (1.7+0.4064 ≥ 2.0), while one at 1.5 is skipped.
                if (dist >= maxRadius || dist + k_Demp2ShockStepPerCharge * ent.count < ent.bolt_LArm || entity == owner)
                {
                    continue;
                }

                // Knockback direction points from the shock centre to the target, raised by
                // 0.3048.
                Vector3 dir = entity.ps.origin - ent.currentOrigin;
                dir.y += k_Demp2KnockbackLift;
                m_World.Damage(
                    new DamageRequest
                    {
                        target = entity,
                        attacker = owner,
                        direction = dir,
                        point = ent.currentOrigin,
                        damage = ent.damage,
                        dflags = 128,
                        mod = ent.splashMethodOfDeath
                    });
            }

            // The stored radius must be updated after the loop so the next step's band is measured
            // from this step's radius.
            ent.bolt_LArm = maxRadius;
            if (progress < 1f)
            {
                ent.nextthink = Time + k_Demp2ShockThinkTime;
                return;
            }

            ent.think = MissileThink.G_FreeEntity;
            ent.nextthink = Time;
        }

        /// <summary>
        /// Distance from a point to an entity's world-space bounding box, zero on any axis where
        /// the point lies within the box. The vertical (y) gap is halved, so vertical separation
        /// counts for less. A point 1 past the box on x and 2 below it on y gives (1, 1, 0), length
        /// about 1.414.
        /// </summary>
        private float ShockDistance(Vector3 origin, ICombatEntity gent)
        {
            m_Host.GetBounds(gent, out Vector3 lowerBounds, out Vector3 upperBounds);
            Vector3 lowerWorld = gent.ps.origin + lowerBounds;
            Vector3 upperWorld = gent.ps.origin + upperBounds;
            Vector3 distance = Vector3.zero;

            for (int i = 0; i < 3; i++)
            {
                if (origin[i] < lowerWorld[i])
                {
                    distance[i] = lowerWorld[i] - origin[i];
                }
                else if (origin[i] > upperWorld[i])
                {
                    distance[i] = origin[i] - upperWorld[i];
                }
            }

            distance.y *= 0.5f;
            return distance.magnitude;
        }

        /// <summary>
        /// Throws two gravity bombs. Each one's pitch is raised by 8 plus up to 4 times Random, and
        /// its yaw gets Crandom*2 of spread. The start is pulled back toward the thrower's origin,
        /// not the eye, if blocked.
        /// </summary>
        private void FlechetteAltFire(ICombatEntity self)
        {
            int i;
            Vector3 dir;
            Vector3 start;

            Vector3 angs = VecToAngles(m_Forward);
            start = m_Muzzle;
            TraceSetStartFromOrigin(self, ref start, Vector3.zero, Vector3.zero);
            for (i = 0; i < k_FlechetteAltCount; i++)
            {
                dir = angs;

                dir.x -= m_Missiles.Random() * k_FlechetteAltPitchRange + k_FlechetteAltPitchBase;
                dir.y += m_Missiles.Crandom() * k_FlechetteAltYawSpread;

                CreateFlechetteBouncyThing(start, AngleForward(dir), self);
            }
        }

        /// <summary>
        /// Builds one bouncing flechette bomb with random speed (17.78 plus Random*17.78) and
        /// random lifetime (1500 plus Random*2000). It has splash damage and 50 bounces, and its
        /// think is the flechette blow.
        /// </summary>
        private void CreateFlechetteBouncyThing(Vector3 start, Vector3 fwd, ICombatEntity self)
        {
            float vel = k_FlechetteAltMinVel + m_Missiles.Random() * k_FlechetteAltVelRange;
            int lifetime = (int)(k_FlechetteAltMinLife + m_Missiles.Random() * k_FlechetteAltLifeRange);
            MissileEntity missile;

            missile = m_Missiles.CreateMissile(start, fwd, vel, lifetime, self, altFire: true);
            // activator is set to the thrower so LaserTrapExplode, which this blow reuses, applies
            // the radius damage; it skips splash when activator is null.
            missile.think = MissileThink.WP_flechette_alt_blow;
            missile.activator = self;
            missile.weapon = k_WeaponFlechette;
            missile.classname = "flech_alt";
            missile.mass = k_FlechetteAltMass;
            SetBox(missile, k_FlechetteAltSize);
            missile.clipmask = k_ShotMask;
            missile.touch = MissileTouch.touch_NULL;
            missile.pos.trType = TrajectoryType.TR_GRAVITY;
            missile.eFlags |= 544;
            missile.bounceCount = k_FlechetteAltBounceCount;
            missile.damage = k_FlechetteAltDamage;
            missile.dflags = 0;
            missile.splashDamage = k_FlechetteAltSplashDamage;
            missile.splashRadius = k_FlechetteAltSplashRadius;
            missile.methodOfDeath = MeansOfDeath.MOD_FLECHETTE_ALT_SPLASH;
            missile.splashMethodOfDeath = MeansOfDeath.MOD_FLECHETTE_ALT_SPLASH;
            missile.pos2 = start;
        }

        /// <summary>
        /// Reuses the laser trap explosion. A fixed direction is written into trDelta first,
        /// because LaserTrapExplode takes its effect direction from trDelta.
        /// </summary>
        private void FlechetteAltBlow(MissileEntity ent)
        {
            ent.pos.trDelta = WorldMath.ToUnityDirection(1f, 0f, 0f);
            LaserTrapExplode(ent);
        }

        /// <summary>
        /// Returns the negated cross product a×b, which equals b×a. RocketThink uses it with the up
        /// vector to get a sideways direction for turning around.
        /// </summary>
        private static Vector3 QuakeCross(Vector3 a, Vector3 b)
        {
            return new Vector3(
                -(a.y * b.z - a.z * b.y),
                -(a.z * b.x - a.x * b.z),
                -(a.x * b.y - a.y * b.x));
        }

        /// <summary>
        /// Places one laser trap thrown from the muzzle. Primary fire (count 1) arms a beam after
        /// it sticks; alt fire (count 0) makes a timed mine that explodes 2000 after sticking.
        /// Throw speed is higher for alt.
        /// </summary>
        public void PlaceLaserTrap(ICombatEntity ent, bool alt_fire)
        {
            MissileEntity trap = m_Missiles.Spawn();

            // Runs before CreateLaserTrap assigns the classname, so the fresh entity is only
            // counted if Spawn already gave it that classname.
            LimitPlacedExplosives(ent, k_LaserTrapClassname, keepAll: false);
            CreateLaserTrap(trap, m_Muzzle, ent);
            // setTime orders traps by age, so LimitPlacedExplosives can find the oldest.
            trap.setTime = Time;
            if (!alt_fire)
            {
                trap.count = 1;
            }

            trap.pos.trType = TrajectoryType.TR_GRAVITY;
            trap.pos.trDelta = m_Forward * (alt_fire ? k_LaserTrapAltThrowSpeed : k_LaserTrapThrowSpeed);
        }

        /// <summary>
        /// Sets up a freshly spawned laser trap as a gravity object. Owner links go in parent,
        /// activator and ownerNum, and its contents and clip mask are both the shot mask. It starts
        /// in TrapThink, moving every 50 until its touch handler sticks it to a surface.
        /// </summary>
        private void CreateLaserTrap(MissileEntity laserTrap, Vector3 start, ICombatEntity owner)
        {
            laserTrap.classname = k_LaserTrapClassname;
            laserTrap.eFlags = 2097184;
            laserTrap.splashDamage = k_LaserTrapSplashDamage;
            laserTrap.splashRadius = k_LaserTrapSplashRadius;
            laserTrap.damage = k_LaserTrapDamage;
            laserTrap.methodOfDeath = MeansOfDeath.MOD_TRIP_MINE_SPLASH;
            laserTrap.splashMethodOfDeath = MeansOfDeath.MOD_TRIP_MINE_SPLASH;
            laserTrap.eType = EntityType.ET_GENERAL;
            laserTrap.weapon = k_WeaponTripMine;
            laserTrap.pos.trType = TrajectoryType.TR_GRAVITY;
            laserTrap.contents = k_ShotMask;
            laserTrap.parent = owner;
            laserTrap.activator = owner;
            laserTrap.ownerNum = owner.EntityNumber;
            SetBox(laserTrap, k_LaserTrapSize);
            laserTrap.clipmask = k_ShotMask;
            // Health 1 with takedamage left unset: the trap only becomes shootable after
            // LaserTrapStick arms a primary trap.
            laserTrap.health = 1;
            laserTrap.time = 0;
            laserTrap.pos.trTime = Time;
            laserTrap.pos.trBase = start;
            laserTrap.currentOrigin = start;
            laserTrap.pos2 = start;
            laserTrap.touch = MissileTouch.touchLaserTrap;
            laserTrap.think = MissileThink.TrapThink;
            laserTrap.nextthink = Time + k_LaserTrapThinkTime;
        }

        /// <summary>
        /// Moves the unstuck trap through RunObject; contact with a surface or entity reaches
        /// TouchLaserTrap via the touch tag.
        /// </summary>
        private void TrapThink(MissileEntity ent)
        {
            ent.nextthink = Time + k_LaserTrapThinkTime;
            m_Missiles.RunObject(ent);
        }

        /// <summary>
        /// Contact with another entity sets off the trap on the next frame, with its blast
        /// direction taken from the plane normal. The one exception is a client that is the trap's
        /// activator, which is ignored and leaves the trap live. Contact with the world sticks the
        /// trap at the contact point.
        /// </summary>
        private void TouchLaserTrap(MissileEntity ent, in MissileSystem.TraceEntity other, in PmoveTrace trace)
        {
            if (other.IsEntity)
            {
                bool shotByPlayer = other.client != null && other.client == ent.activator;

                if (!shotByPlayer)
                {
                    ent.touch = MissileTouch.None;
                    ent.nextthink = Time + k_FrameTime;
                    ent.think = MissileThink.laserTrapExplode;
                    ent.pos.trDelta = trace.planeNormal;
                }

                return;
            }

            ent.touch = MissileTouch.None;
            LaserTrapStick(ent, trace.endpos, trace.planeNormal);
        }

        /// <summary>
        /// Sticks the trap at the contact point, facing along the surface normal. A primary trap
        /// switches to the beam think after a 1000 delay and becomes shootable with 5 health. An
        /// alt trap keeps its touch handler and explodes 2000 later.
        /// </summary>
        private void LaserTrapStick(MissileEntity ent, Vector3 endpos, Vector3 normal)
        {
            m_Missiles.SetOrigin(ent, endpos);
            ent.pos1 = normal;
            ent.pos.trDelta = normal;
            ent.pos.trTime = Time;
            m_Missiles.Sound(ent, k_LaserTrapStickSound);

            if (ent.count != 0)
            {
                ent.movedir = normal;
                ent.think = MissileThink.laserTrapThink;
                ent.nextthink = Time + k_LaserTrapActivationDelay;
                ent.touch = MissileTouch.touch_NULL;
                ent.takedamage = true;
                ent.health = k_LaserTrapArmedHealth;
                ent.die = MissileDie.laserTrapDelayedExplode;
                // The armed trap's box grows to a half-extent of 3 units, which makes it easier to
                // hit with fire.
                SetBox(ent, 3f);
                ent.ownerNotShared = true;
            }
            else
            {
                ent.touch = MissileTouch.touchLaserTrap;
                ent.think = MissileThink.laserTrapExplode;
                ent.nextthink = Time + k_LaserTrapAltTime;
            }
        }

        /// <summary>
        /// Beam check every frame. The first run plays the warning sound and records that in eFlags
        /// bit 256 so it plays only once. It traces from the trap along movedir for 26.0096; any
        /// client in the beam, or a trace starting inside solid, triggers the explosion 50 later.
        /// </summary>
        private void LaserTrapThink(MissileEntity ent)
        {
            if ((ent.eFlags & 256) == 0)
            {
                m_Missiles.Sound(ent, k_LaserTrapWarningSound);
                ent.eFlags |= 256;
            }

            ent.think = MissileThink.laserTrapThink;
            ent.nextthink = Time + k_FrameTime;
            Vector3 end = ent.pos.trBase + ent.movedir * k_LaserTrapBeamLength;
            PmoveTrace tr = m_Missiles.Trace(ent.currentOrigin, Vector3.zero, Vector3.zero, end, ent.EntityNumber, k_ShotMask);
            MissileSystem.TraceEntity traceEnt = m_Missiles.ResolveEntity(tr.entityNum);
            // Marks the trap as beam-active with the k_BeamTime sentinel.
            ent.time = k_BeamTime;

            if (traceEnt.client != null || tr.startsolid)
            {
                ent.touch = MissileTouch.None;
                ent.nextthink = Time + k_LaserTrapThinkTime;
                ent.think = MissileThink.laserTrapExplode;
            }
        }

        /// <summary>
        /// Shared explosion for laser traps and flechette alt bombs. It disables further damage,
        /// applies splash damage credited to activator if there is one, sends a miss event for
        /// traps only, plays the matching effect and frees the entity next frame.
        /// </summary>
        private void LaserTrapExplode(MissileEntity self)
        {
            // Flechette bombs are recognised by weapon id; they get their own effect and no
            // EV_MISSILE_MISS event.
            bool flechetteAltBlow = self.weapon == k_WeaponFlechette;
            self.takedamage = false;
            if (self.activator != null)
            {
                m_Missiles.RadiusDamage(
                    self.currentOrigin,
                    self.activator,
                    self.splashDamage,
                    self.splashRadius,
                    null,
                    self,
                    MeansOfDeath.MOD_TRIP_MINE_SPLASH);
            }

            if (!flechetteAltBlow)
            {
                m_Missiles.AddEvent(self, EntityEvent.EV_MISSILE_MISS, s_ByteDirZero, k_EntityNumNone);
            }

            // The effect direction is the stored trDelta (a surface normal or a fixed direction),
            // unless time holds the no-direction sentinel. EffectDirection turns a zero vector
            // into the fallback.
            Vector3 dir = self.time == k_NoDirectionTime ? Vector3.zero : self.pos.trDelta;
            m_World.PlayEffect(
                flechetteAltBlow ? k_FlechetteExplosionEffect : k_TripMineExplosionEffect,
                self.currentOrigin,
                EffectDirection(dir));
            self.think = MissileThink.G_FreeEntity;
            self.nextthink = Time;
        }

        /// <summary>
        /// A shot armed trap explodes 100 later and cannot be damaged again. If entity 0 shot it,
        /// splash damage and radius are divided by 3: 105 becomes 35 (integer division) and 6.5024
        /// becomes about 2.1675.
        /// </summary>
        private void LaserTrapDelayedExplode(MissileEntity self, ICombatEntity attacker)
        {
            self.think = MissileThink.laserTrapExplode;
            self.nextthink = Time + k_LaserTrapThinkTime * 2;
            self.takedamage = false;
            if (attacker != null && attacker.EntityNumber == 0)
            {
                self.splashDamage /= k_ShotByPlayerZeroDivisor;
                self.splashRadius /= k_ShotByPlayerZeroDivisor;
            }
        }

        /// <summary>
        /// Primary fire throws a det pack; alt fire detonates the ones already placed. The
        /// per-owner limit is enforced first in both cases. While cheats are on, keepAll keeps the
        /// limiter from freeing anything.
        /// </summary>
        public void DropDetPack(ICombatEntity ent, bool alt_fire)
        {
            LimitPlacedExplosives(ent, k_DetPackClassname, keepAll: m_Host.CheatsOn);
            if (alt_fire)
            {
                BlowDetpacks(ent);
                return;
            }

            // Computes its own view basis and muzzle because this public method can be called
            // outside FireWeapon. The muzzle is then pulled back 0.1016 along the normalized
            // forward vector before the throw.
            PmoveMath.AngleVectors(ent.ps.viewangles, out m_Forward, out m_Right, out m_Up);
            CalcMuzzlePoint(ent, m_Forward, m_Right, m_Up, out m_Muzzle);
            PmoveMath.VectorNormalize(ref m_Forward);
            m_Muzzle -= m_Forward * k_DetPackMuzzlePullback;
            DropCharge(ent, m_Muzzle, m_Forward);
            // Marks the owner as having a charge out; BlowDetpacks does nothing until this flag is
            // set.
            ent.ps.hasDetPackPlanted = true;
        }

        /// <summary>
        /// Spawns a gravity det pack moving along dir at 7.62. It is shootable with 1 health, both
        /// pain and die route to DetPackDie, and contact is handled by charge_stick.
        /// </summary>
        private void DropCharge(ICombatEntity self, Vector3 start, Vector3 dir)
        {
            PmoveMath.VectorNormalize(ref dir);

            MissileEntity charge = m_Missiles.Spawn();
            charge.classname = k_DetPackClassname;
            charge.nextthink = Time + k_FrameTime;
            charge.think = MissileThink.G_RunObject;
            charge.eType = EntityType.ET_GENERAL;
            charge.parent = self;
            charge.ownerNum = self.EntityNumber;
            charge.damage = k_DetPackDamage;
            charge.splashDamage = k_DetPackSplashDamage;
            charge.splashRadius = k_DetPackSplashRadius;
            charge.methodOfDeath = MeansOfDeath.MOD_DET_PACK_SPLASH;
            charge.splashMethodOfDeath = MeansOfDeath.MOD_DET_PACK_SPLASH;
            charge.clipmask = k_ShotMask;
            charge.contents = k_ShotMask;
            charge.touch = MissileTouch.charge_stick;
            charge.physicsObject = true;
            SetBox(charge, k_DetPackSize);
            charge.health = 1;
            charge.takedamage = true;
            charge.pain = MissileDie.DetPackDie;
            charge.die = MissileDie.DetPackDie;
            charge.weapon = k_WeaponDetPack;
            // setTime is the age key LimitPlacedExplosives uses to pick the oldest charge.
            charge.setTime = Time;

            m_Missiles.SetOrigin(charge, start);
            charge.pos.trType = TrajectoryType.TR_GRAVITY;
            charge.pos.trBase = start;
            charge.pos.trDelta = dir * k_DetPackThrowSpeed;
            charge.pos.trTime = Time;
        }

        /// <summary>
        /// A non-missile entity deflects the charge, which keeps its touch handler. Another missile
        /// entity detonates it at once with the explosion effect. A world surface sticks it in
        /// place, stationary, to blow on its own after 30000.
        /// </summary>
        private void ChargeStick(MissileEntity self, in MissileSystem.TraceEntity other, in PmoveTrace trace)
        {
            if (other.IsEntity && other.missile == null)
            {
                BounceChargeOffEntity(self, trace.planeNormal);
                self.touch = MissileTouch.charge_stick;
                return;
            }

            if (other.IsEntity)
            {
                self.touch = MissileTouch.None;
                self.takedamage = false;
                m_Missiles.RadiusDamage(
                    self.currentOrigin,
                    self.parent,
                    self.splashDamage,
                    self.splashRadius,
                    null,
                    self,
                    MeansOfDeath.MOD_DET_PACK_SPLASH);
                self.pos2 = trace.planeNormal;
                // count -1 marks the charge as stuck, so DetPackBlow uses pos2 as the effect
                // direction instead of straight up.
                self.count = k_DetPackStuckCount;
                m_World.PlayEffect(k_DetPackExplosionEffect, self.currentOrigin, EffectDirection(trace.planeNormal));
                self.think = MissileThink.G_FreeEntity;
                self.nextthink = Time;
                return;
            }

            // Clearing touch and freezing the trajectory keep the stuck charge from moving or
            // re-triggering. pos2 stores the normalized surface normal for the later effect.
            self.touch = MissileTouch.None;
            self.think = MissileThink.DetPackBlow;
            self.nextthink = Time + k_DetPackLifetime;
            self.pos.trType = TrajectoryType.TR_STATIONARY;
            self.pos.trBase = self.currentOrigin;
            self.pos.trDelta = Vector3.zero;
            Vector3 normal = trace.planeNormal;
            PmoveMath.VectorNormalize(ref normal);
            self.pos2 = normal;
            self.count = k_DetPackStuckCount;
            m_Missiles.Sound(self, k_DetPackStickSound);
            self.ownerNotShared = true;
        }

        /// <summary>
        /// Deflects a charge off an entity by pushing its velocity along the normalized contact
        /// normal. On the horizontal axes, each push is the absolute speed on that axis times a
        /// random step of Irand(1, 10)*0.1.
        /// </summary>
        private void BounceChargeOffEntity(MissileEntity self, Vector3 vNor)
        {
            PmoveMath.VectorNormalize(ref vNor);
            Vector3 trajectoryDelta = self.pos.trDelta;
            Vector3 speedVector = new Vector3(
                Mathf.Abs(trajectoryDelta.x),
                Mathf.Abs(trajectoryDelta.y),
                Mathf.Abs(trajectoryDelta.z));

            trajectoryDelta.x += vNor.x * (speedVector.x * (m_Missiles.Irand(1, k_DetPackBounceSteps) * k_DetPackBounceStep));
            trajectoryDelta.z += vNor.z * (speedVector.z * (m_Missiles.Irand(1, k_DetPackBounceSteps) * k_DetPackBounceStep));
            trajectoryDelta.y += -vNor.z * (speedVector.y * (m_Missiles.Irand(1, k_DetPackBounceSteps) * k_DetPackBounceStep));
            self.pos.trDelta = trajectoryDelta;
        }

        /// <summary>
        /// Detonates a det pack. It clears the pain and die hooks and takedamage so it cannot be
        /// triggered twice, applies splash credited to the owner, plays the effect and frees the
        /// entity on the next frame.
        /// </summary>
        private void DetPackBlow(MissileEntity self)
        {
            self.pain = MissileDie.None;
            self.die = MissileDie.None;
            self.takedamage = false;
            m_Missiles.RadiusDamage(
                self.currentOrigin,
                self.parent,
                self.splashDamage,
                self.splashRadius,
                null,
                self,
                MeansOfDeath.MOD_DET_PACK_SPLASH);
            Vector3 dir = self.count == k_DetPackStuckCount ? self.pos2 : Vector3.up;
            m_World.PlayEffect(k_DetPackExplosionEffect, self.currentOrigin, EffectDirection(dir));
            self.think = MissileThink.G_FreeEntity;
            self.nextthink = Time;
        }

        /// <summary>
        /// A shot or damaged det pack blows after a random Irand(50, 100) delay and stops taking
        /// damage, so further hits do not reschedule it.
        /// </summary>
        private void DetPackDie(MissileEntity self)
        {
            self.think = MissileThink.DetPackBlow;
            self.nextthink = Time + m_Missiles.Irand(k_DetPackShotDelayMin, k_DetPackShotDelayRange);
            self.takedamage = false;
        }

        /// <summary>
        /// Sets off every in-use det pack owned by this player. Each one is scheduled at 100 plus
        /// Random*200 so the blasts are staggered, and each plays a warning sound. The planted flag
        /// is then cleared, so repeat presses do nothing until a new charge is thrown.
        /// </summary>
        public void BlowDetpacks(ICombatEntity ent)
        {
            if (!ent.ps.hasDetPackPlanted)
            {
                return;
            }

            for (int i = 0; i < m_Missiles.Entities.Count; i++)
            {
                MissileEntity missile = m_Missiles.Entities[i];
                if (missile.inuse && missile.classname == k_DetPackClassname && missile.parent == ent)
                {
                    missile.think = MissileThink.DetPackBlow;
                    missile.nextthink = Time
                                        + k_DetPackBlowDelayMin
                                        + (int)(m_Missiles.Random() * k_DetPackBlowDelayRange);
                    m_Missiles.Sound(missile, k_DetPackWarningSound);
                }
            }

            ent.ps.hasDetPackPlanted = false;
        }

        /// <summary>
        /// Counts the owner's in-use entities with the given classname, then trims while the count
        /// exceeds 9. Each pass looks for a match whose setTime is below the current oldestTime,
        /// lowers oldestTime to it, and frees it unless keepAll is set. The loop ends when the
        /// count drops to 9 or no such entity is found.
        /// </summary>
        private void LimitPlacedExplosives(ICombatEntity ent, string classname, bool keepAll)
        {
            int count = 0;
            for (int i = 0; i < m_Missiles.Entities.Count; i++)
            {
                MissileEntity missile = m_Missiles.Entities[i];
                if (missile.inuse && missile.classname == classname && missile.parent == ent)
                {
                    count++;
                }
            }

            // oldestTime starts at the current Time, so only entities placed before now can be
            // chosen.
            int oldestTime = Time;
            while (count > k_MaxPlacedExplosives)
            {
                MissileEntity oldest = null;
                for (int i = 0; i < m_Missiles.Entities.Count; i++)
                {
                    MissileEntity missile = m_Missiles.Entities[i];
                    if (missile.inuse
                        && missile.classname == classname
                        && missile.parent == ent
                        && missile.setTime < oldestTime)
                    {
                        oldest = missile;
                        oldestTime = missile.setTime;
                    }
                }

                if (oldest == null)
                {
                    break;
                }

                if (!keepAll)
                {
                    m_Missiles.FreeEntity(oldest);
                }

                count--;
            }
        }

        /// <summary>
        /// Entry point for a shot. It must compute the view basis and muzzle point before
        /// dispatching, because every fire helper reads m_Forward, m_Right and m_Muzzle. A weapon
        /// without a case here fires nothing.
        /// </summary>
        public void FireWeapon(ICombatEntity ent, bool altFire)
        {
            PlayerState ps = ent.ps;
            PmoveMath.AngleVectors(ps.viewangles, out m_Forward, out m_Right, out m_Up);
            CalcMuzzlePoint(ent, m_Forward, m_Right, m_Up, out m_Muzzle);

            switch ((Jk2Weapon)ps.weapon)
            {
            case Jk2Weapon.WP_STUN_BATON:
                FireStunBaton(ent, altFire);
                break;
            case Jk2Weapon.WP_BRYAR_PISTOL:
                FireBryarPistol(ent, altFire);
                break;
            case Jk2Weapon.WP_BLASTER:
                FireBlaster(ent, altFire);
                break;
            case Jk2Weapon.WP_DISRUPTOR:
                FireDisruptor(ent, altFire);
                break;
            case Jk2Weapon.WP_BOWCASTER:
                FireBowcaster(ent, altFire);
                break;
            case Jk2Weapon.WP_REPEATER:
                FireRepeater(ent, altFire);
                break;
            case Jk2Weapon.WP_DEMP2:
                FireDEMP2(ent, altFire);
                break;
            case Jk2Weapon.WP_FLECHETTE:
                FireFlechette(ent, altFire);
                break;
            case Jk2Weapon.WP_ROCKET_LAUNCHER:
                FireRocket(ent, altFire);
                break;
            case Jk2Weapon.WP_THERMAL:
                FireThermalDetonator(ent, altFire);
                break;
            case Jk2Weapon.WP_TRIP_MINE:
                PlaceLaserTrap(ent, altFire);
                break;
            case Jk2Weapon.WP_DET_PACK:
                DropDetPack(ent, altFire);
                break;
            }
        }

        /// <summary>
        /// Muzzle position for the held weapon, from its per-weapon offset. The x offset runs along
        /// forward, y along right, and z is added vertically together with viewheight, all
        /// converted from game units. Weapon index 0 or negative, or 16 and up, returns the bare
        /// origin.
        /// </summary>
        public void CalcMuzzlePoint(
            ICombatEntity ent,
            Vector3 forward,
            Vector3 right,
            Vector3 up,
            out Vector3 muzzlePoint)
        {
            PlayerState ps = ent.ps;
            int weaponIndex = ps.weapon;
            muzzlePoint = ps.origin;
            if (weaponIndex <= 0 || weaponIndex >= k_WeaponCount)
            {
                return;
            }

            Vector3 muzzleOffset = m_Weapons[weaponIndex].muzzlePoint;
            muzzlePoint += forward * Jk2Units.ToMeters(muzzleOffset.x);
            muzzlePoint += right * Jk2Units.ToMeters(muzzleOffset.y);
            // Unity's y axis is up, so the height offset and the eye height are added to y rather
            // than along the up vector.
            muzzlePoint.y += Jk2Units.ToMeters(ps.viewheight + muzzleOffset.z);
        }

        /// <summary>
        /// Pulls a spawn point back toward the shooter's eye if the straight path from eye to start
        /// is blocked.
        /// </summary>
        public void TraceSetStart(ICombatEntity ent, ref Vector3 start, Vector3 mins, Vector3 maxs)
        {
            TraceSetStartFrom(ent, ent.EyePosition, ref start, mins, maxs);
        }

        private void TraceSetStartFromOrigin(ICombatEntity ent, ref Vector3 start, Vector3 mins, Vector3 maxs)
        {
            TraceSetStartFrom(ent, ent.ps.origin, ref start, mins, maxs);
        }

        /// <summary>
        /// Keeps start unchanged when the projectile box already fits inside the shooter's own
        /// bounds, or when the trace from 'from' begins in solid. Otherwise it traces from 'from'
        /// to start with mask 129 and moves start to the first hit, so a projectile is not spawned
        /// on the far side of a wall.
        /// </summary>
        private void TraceSetStartFrom(ICombatEntity ent, Vector3 from, ref Vector3 start, Vector3 mins, Vector3 maxs)
        {
            m_Host.GetBounds(ent, out Vector3 entityMins, out Vector3 entityMaxs);
            entityMins += ent.ps.origin;
            entityMaxs += ent.ps.origin;
            if (BoxInBounds(start, mins, maxs, entityMins, entityMaxs))
            {
                return;
            }

            PmoveTrace tr = m_Missiles.Trace(from, mins, maxs, start, ent.EntityNumber, k_TraceStartMask);
            if (tr.startsolid || tr.allsolid)
            {
                return;
            }

            if (tr.fraction < 1f)
            {
                start = tr.endpos;
            }
        }

        /// <summary>
        /// True only when the box at point lies fully inside the given bounds on all three axes;
        /// touching the edge counts as inside.
        /// </summary>
        private static bool BoxInBounds(
            Vector3 point,
            Vector3 mins,
            Vector3 maxs,
            Vector3 boundsMins,
            Vector3 boundsMaxs)
        {
            Vector3 boxMins = point + mins;
            Vector3 boxMaxs = point + maxs;
            return boxMaxs.x <= boundsMaxs.x && boxMaxs.y <= boundsMaxs.y && boxMaxs.z <= boundsMaxs.z
                                             && boxMins.x >= boundsMins.x && boxMins.y >= boundsMins.y && boxMins.z >= boundsMins.z;
        }

        /// <summary>
        /// Decides whether a hit counts toward accuracy. Both sides must be present and different,
        /// and the target must take damage. The target's stats[0] must be positive, and the two
        /// must not be on the same team.
        /// </summary>
        public bool LogAccuracyHit(ICombatEntity target, ICombatEntity attacker)
        {
            if (target == null
                || attacker == null
                || target == attacker
                || !m_Host.TakesDamage(target))
            {
                return false;
            }

            return target.ps.stats[0] > 0 && !m_Host.OnSameTeam(target, attacker);
        }

        /// <summary>
        /// Runs the think handler named by the entity's think tag. Tags with no case here do
        /// nothing. Most handlers set the next tag and time themselves, which is how the multi-step
        /// weapons advance.
        /// </summary>
        public void Think(MissileEntity ent)
        {
            switch (ent.think)
            {
            case MissileThink.rocketThink:
                RocketThink(ent);
                break;
            case MissileThink.thermalThinkStandard:
                ThermalThinkStandard(ent);
                break;
            case MissileThink.thermalDetonatorExplode:
                ThermalDetonatorExplode(ent);
                break;
            case MissileThink.TrapThink:
                TrapThink(ent);
                break;
            case MissileThink.laserTrapThink:
                LaserTrapThink(ent);
                break;
            case MissileThink.laserTrapExplode:
                LaserTrapExplode(ent);
                break;
            case MissileThink.DetPackBlow:
                DetPackBlow(ent);
                break;
            case MissileThink.DEMP2_AltDetonate:
                DEMP2_AltDetonate(ent);
                break;
            case MissileThink.DEMP2_AltRadiusDamage:
                DEMP2_AltRadiusDamage(ent);
                break;
            case MissileThink.WP_flechette_alt_blow:
                FlechetteAltBlow(ent);
                break;
            case MissileThink.G_FreeEntity:
                m_Missiles.FreeEntity(ent);
                break;
            case MissileThink.G_RunObject:
                m_Missiles.RunObject(ent);
                break;
            }
        }

        /// <summary>
        /// Contact dispatcher. Only laser traps and det packs have touch behaviour; touch_NULL,
        /// None and any other tag ignore the contact.
        /// </summary>
        public void Touch(MissileEntity ent, in MissileSystem.TraceEntity other, in PmoveTrace trace)
        {
            switch (ent.touch)
            {
            case MissileTouch.touchLaserTrap:
                TouchLaserTrap(ent, in other, in trace);
                break;
            case MissileTouch.charge_stick:
                ChargeStick(ent, in other, in trace);
                break;
            }
        }

        /// <summary>
        /// Called when a damageable placed explosive dies. Laser traps explode after a delay, with
        /// reduced splash if entity 0 shot them, and det packs schedule a short random blow.
        /// </summary>
        public void Die(MissileEntity ent, ICombatEntity attacker, int damage, MeansOfDeath mod)
        {
            switch (ent.die)
            {
            case MissileDie.laserTrapDelayedExplode:
                LaserTrapDelayedExplode(ent, attacker);
                break;
            case MissileDie.DetPackDie:
                DetPackDie(ent);
                break;
            }
        }

        /// <summary>
        /// Only det packs react to pain, and they react exactly as to death, so any damage sets off
        /// the blow timer.
        /// </summary>
        public void Pain(MissileEntity ent, ICombatEntity attacker, int damage)
        {
            if (ent.pain == MissileDie.DetPackDie)
            {
                DetPackDie(ent);
            }
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the public Touch, so both call paths
        /// behave the same.
        /// </summary>
        void IMissileCallbacks.Touch(MissileEntity ent, in MissileSystem.TraceEntity other, in PmoveTrace trace)
        {
            Touch(ent, in other, in trace);
        }

        /// <summary>
        /// Fixed direction sent with the laser trap's EV_MISSILE_MISS event.
        /// </summary>
        private static readonly Vector3 s_ByteDirZero = WorldMath.ToUnityDirection(-0.525731f, 0f, 0.850651f);

        private static Vector3 VecToAngles(Vector3 direction)
        {
            return SaberMath.VecToAngles(direction);
        }

        private static Vector3 AngleForward(Vector3 angles)
        {
            PmoveMath.AngleVectors(angles, out Vector3 forward, out _, out _);
            return forward;
        }

        /// <summary>
        /// Whole charge units since the weapon started charging; integer division drops the
        /// remainder, so 650 at a unit of 200 gives 3.
        /// </summary>
        private int ChargeCount(PlayerState ps, float chargeUnit)
        {
            return (int)((Time - ps.weaponChargeTime) / chargeUnit);
        }

        /// <summary>
        /// Converts a half-size in game units into a cube of meters, for use as a trace box or
        /// entity bounds.
        /// </summary>
        private static Vector3 BoxExtent(float halfSizeUnits)
        {
            float halfSizeMeters = Jk2Units.ToMeters(halfSizeUnits);
            return new Vector3(halfSizeMeters, halfSizeMeters, halfSizeMeters);
        }

        private static void SetBox(MissileEntity missile, float halfSizeUnits)
        {
            missile.maxs = BoxExtent(halfSizeUnits);
            missile.mins = -missile.maxs;
        }

        /// <summary>
        /// Packs an effect or impact into a WeaponEvent. The weapon id is narrowed to a byte and
        /// the entity number to a ushort; the defaults mean no flags, no parameter, no other entity
        /// (1023) and weapon 0.
        /// </summary>
        private void TempEntity(
            EntityEvent entityEvent,
            Vector3 origin,
            Vector3 direction,
            WeaponEventFlags flags = WeaponEventFlags.None,
            int parameter = 0,
            int otherEntityNum = k_EntityNumNone,
            int weapon = 0)
        {
            m_Events.WeaponEvent(
                new WeaponEvent
                {
                    entityEvent = (ushort)entityEvent,
                    origin = origin,
                    direction = direction,
                    weapon = (byte)weapon,
                    flags = flags,
                    otherEntityNum = (ushort)otherEntityNum,
                    parameter = parameter
                });
        }

        /// <summary>
        /// Swaps a zero vector for SaberMath's fallback direction, so effects are never sent
        /// without an orientation.
        /// </summary>
        private static Vector3 EffectDirection(Vector3 direction)
        {
            return direction == Vector3.zero ? SaberMath.s_FallbackDirection : direction;
        }

        private static bool IsEntityTypeMissile(MissileEntity ent)
        {
            return ent.eType == EntityType.ET_MISSILE;
        }

        /// <summary>
        /// Current world time; every duration constant above is added to or compared with this
        /// value.
        /// </summary>
        private int Time => m_World.Time;
    }
}
