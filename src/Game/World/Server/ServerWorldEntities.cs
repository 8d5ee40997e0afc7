/*
 * Runs the server side of breakable brushes, glass, usable brushes, doors and plats: spawn
 * functions read map keys, set mover state and store enum-tagged die, use, pain, think, touch and
 * blocked handlers on each entity. Damage enters through Damage and DamageEntity, which scale and
 * clamp it and then dispatch to Pain or Die by switching on those stored enums. Breakable and
 * glass deaths fire targets, emit debris, shatter or explosion events and free the entity. Doors
 * and plats spawn separate trigger entities whose touch handlers drive their parent mover through
 * UseBinaryMover. The injected world, host and event interfaces carry damage, sounds and effects
 * out of this class.
 */
using System;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World.Shared;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.World.Server
{
    /// <summary>
    /// Server-side world entities: breakables, glass, usable brushes, doors, platforms, items, holocrons, sentries and shields.
    /// </summary>
    public sealed partial class ServerWorldEntities : IGametypeWorldEntities, IServerWorldEntities
    {
        /// <summary>
        /// Spawnflag bit shared by breakables and glass: when set, takedamage starts false, so
        /// DamageEntity returns at its first check.
        /// </summary>
        const int k_InvincibleSpawnflag = 1;
        const float k_DefaultSplashRadiusUnits = 128f;
        const float k_GlassShatterRadiusUnits = 40f;
        const float k_GlassUseForce = 390f;
        const int k_UseDamage = 100;
        const string k_ExplosionEffect = "emplaced/explode";
        const string k_ExplosionSound = "sound/weapons/explosions/cargoexplode.wav";
        const string k_DefaultBreakSound = "sound/movers/objects/objectBreak.wav";
        const int k_UsableStartOffSpawnflag = 1;
        const int k_UsableAlwaysOnSpawnflag = 8;
        const int k_UsablePlayerBlocksSpawnflag = 16;
        /// <summary>
        /// Attacker damage is scaled by the attacker's stats[8] over this base, so a value of 100
        /// leaves damage unchanged.
        /// </summary>
        const int k_HandicapBase = 100;
        const int k_Demp2HealthDivisor = 3;
        /// <summary>
        /// Health floor after a killing blow, so heavy overkill cannot push health to arbitrarily
        /// large negative values.
        /// </summary>
        const int k_MinHealth = -999;
        /// <summary>
        /// Door spawnflag: swaps pos1 and pos2 so the door spawns at its open position.
        /// </summary>
        const int k_StartOpenSpawnflag = 1;
        /// <summary>
        /// Door spawnflag: a blocked crusher door keeps damaging the blocker and never calls
        /// UseBinaryMover from BlockedDoor.
        /// </summary>
        const int k_CrusherSpawnflag = 4;
        /// <summary>
        /// Padding added on both sides of a door trigger's thinnest axis.
        /// </summary>
        const float k_DoorTriggerPadUnits = 120f;
        const float k_PlatTriggerInsetUnits = 33f;
        const float k_PlatTriggerRaiseUnits = 8f;
        const int k_PlatStayUpMs = 1000;
        const int k_TrainBlockStopsSpawnflag = 4;
        const float k_MinPendulumLengthUnits = 8f;
        const float k_ItemRadiusUnits = 15f;
        const int k_DroppedItemLifetimeMs = 30000;
        const float k_DropForwardSpeedUnits = 150f;
        const float k_DropUpSpeedUnits = 200f;
        const float k_DropUpSpreadUnits = 50f;
        const float k_DropAngleStep = 45f;
        const int k_MillisecondsPerPowerupSecond = 1000;
        const int k_TossedWeaponPickupDelayMs = 1500;

        IGametypeWorldHost m_GametypeHost;

        const string k_ForceDoorClassname = "func_door";
        const int k_MoverForceActivate = 2;
        const float k_ForceThrowConeDot = 0.6f;
        const int k_TeamOwnerEveryone = 16;
        const int k_HolocronRespawnTime = 30000;
        const int k_HolocronCantTouchTime = 5000;
        const int k_HolocronThinkInterval = 50;
        const float k_HolocronHalfSizeUnits = 8f;
        const float k_HolocronFloorLiftUnits = 0.1f;
        const float k_HolocronDropDistanceUnits = 4096f;
        const int k_HolocronModelOffset = 128;
        const int k_PopOutMinSpeedUnits = 150;
        const int k_PopOutMaxExtraUnits = 100;
        const int k_PopOutDirectionRoll = 10;
        const int k_PopOutPositiveBelow = 5;
        const string k_HolocronPickupSound = "sound/player/holocron.wav";
        const string k_PickupLine = "Obtained";
        const int k_RespawnArmor = 20;
        const int k_RespawnTeamWeapon = 30;
        const int k_RespawnHealth = 30;
        const int k_RespawnAmmo = 40;
        const int k_RespawnHoldable = 60;
        const int k_RespawnMegaHealth = 120;
        const int k_RespawnPowerup = 120;
        const int k_SmallHealthQuantity = 5;
        const int k_MegaHealthQuantity = 100;
        const float k_PowerupFirstSpawnSeconds = 45f;
        const float k_PowerupFirstSpawnSpread = 15f;
        const float k_ItemHalfWidthUnits = 8f;
        const float k_ItemHeightUnits = 16f;
        const float k_ItemBounce = 0.5f;
        const float k_ItemRestSpeedUnits = 40f;
        const int k_NoRespawnWait = -1;
        const int k_SuspendedSpawnflag = 1;
        const string k_PowerupRespawnSound = "sound/items/respawn1";
        const int k_JMSaberRespawnTime = 20000;
        const int k_JMSaberThinkInterval = 50;
        const float k_JMSaberHalfSizeUnits = 3f;
        const int k_JMSaberBounceCount = -5;
        const int k_JMSaberModelIndex = 1;
        const int k_JediMasterHealth = 200;
        const int k_JediMasterForcePower = 100;
        const float k_JMSaberThrowSpeedUnits = 256f;
        const float k_MissileBounceHalf = 0.65f;
        const float k_MissileRestNormal = 0.2f;
        const float k_MissileRestSpeedUnits = 40f;
        const int k_SaberBounceSoundCount = 3;
        const string k_SaberBounceSoundFormat = "sound/weapons/saber/bounce{0}.wav";
        const string k_BecomeJediMasterText = "has become the Jedi Master!";
        const int k_AllClients = -1;

        WorldEntity m_JMSaberEnt;

        const int k_YawIndex = 1;
        const int k_BinaryMoverStartDelayMs = 50;
        const int k_CrushDamage = 99999;
        const int k_CrushThroughSpawnflag = 32;
        const float k_DefaultMoverSpeed = 100f;
        const float k_MillisecondsPerSecond = 1000f;
        const float k_ObjectFloorNormal = 0.7f;
        const float k_ObjectBounceHalf = 0.5f;
        const float k_ObjectRestSpeedUnits = 40f;
        const int k_SentryShotDamage = 10;
        const float k_SentryShotVelocity = 58.42f;
        const int k_SentryMissileLife = 10000;
        const int k_SentryMissileBounces = 8;
        const string k_SentryMissileClassname = "generic_proj";
        const float k_SentryMuzzleHeight = 0.6096f;
        const float k_SentryMuzzleForward = 0.4064f;
        const int k_TurretDeathDelay = 2000;
        const int k_TurretLifetime = 60000;
        const int k_TurretAmmoCount = 40;
        const int k_SentryHealth = 50;
        const int k_SentryShotIntervalMs = 200;
        const float k_SentryPlaceDist = 1.6256f;
        const float k_SentryHalfWidth = 0.2032f;
        const float k_SentryHeight = 0.6096f;
        const float k_SentryTrapInset = 0.1016f;
        const int k_SentryExpireDamage = 1000;
        const int k_SentryExplosionDamage = 30;
        const float k_SentryExplosionRadius = 6.5024f;
        const int k_SentryFireflagIdle = 0;
        const int k_SentryFireflagFiring = 1;
        const int k_SentryFireflagDying = 2;
        const string k_SentryClassname = "sentryGun";
        const string k_SentryStartupSound = "sound/chars/turret/startup.wav";
        const string k_SentryShutdownSound = "sound/chars/turret/shutdown.wav";
        const string k_SentryPingSound = "sound/chars/turret/ping.wav";
        const string k_SentryExplosionEffect = "turret/explode";
        const float k_TurretRadius = 20.32f;
        const int k_SentryWindUpMs = 900;
        const float k_SentryWindUpSpreadMs = 200f;
        const int k_SentryReacquireMs = 100;
        const int k_SentryPingIntervalMs = 1000;
        const int k_SentryPingDurationMs = 5000;
        const int k_SentryLoseEnemyMs = 500;
        const float k_SentryLoseEnemySpreadMs = 150f;
        const float k_SentryEnemyAimDrop = 0.38099998f;
        const float k_SentryKeepEnemyFraction = 0.9f;
        const float k_SentryMaxYawStep = 10f;
        const float k_SentryMaxPitchStep = 4f;
        const float k_SentryAimTolerance = 0.25f;
        const float k_SentrySweepTimeScale = 0.0001f;
        const float k_SentrySweepDegrees = 2f;
        const int k_ShieldHealth = 250;
        const int k_ShieldHealthDec = 10;
        const float k_ShieldPlaceDist = 1.6256f;
        const float k_ShieldPlaceMinFraction = 0.9f;
        const float k_ShieldDropDistance = 104.0384f;
        const float k_ShieldPlaceHalfWidth = 0.1016f;
        const float k_ShieldPlaceHeight = 0.1016f;
        const int k_ShieldPowerUpMs = 500;
        const int k_ShieldRetrySolidMs = 200;
        const int k_ShieldThinkMs = 1000;
        const int k_ShieldPainThinkMs = 400;
        const int k_ShieldRemoveMs = 100;
        const string k_ShieldLoopSound = "sound/movers/doors/forcefield_lp.wav";
        const string k_ShieldAttachSound = "sound/weapons/detpack/stick.wav";
        const string k_ShieldActivateSound = "sound/movers/doors/forcefield_on.wav";
        const string k_ShieldDeactivateSound = "sound/movers/doors/forcefield_off.wav";
        const string k_ShieldDamageSound = "sound/effects/bumpfield.wav";
        const int k_TelefragKillDamage = 100000;
        const int k_SpeakerLoopSpawnflags = 3;
        const int k_SpeakerGlobalSpawnflag = 4;
        const int k_SpeakerActivatorSpawnflag = 8;
        const int k_StationRechargeTimeMs = 3000;
        const int k_MaxAmmoGive = 2;
        const int k_StationUseIntervalMs = 100;
        const int k_StationSoundHoldMs = 50;
        const int k_DefaultStationCount = 50;
        const float k_FxEntRadiusUnits = 8f;
        const int k_FxStartOffSpawnflag = 1;
        const int k_FxOneShotSpawnflag = 2;
        const float k_DropTraceUnits = 4096f;
        const float k_DropLiftUnits = 0.1f;
        const string k_ShieldRunSound = "sound/interface/shieldcon_run.wav";
        const string k_ShieldDoneSound = "sound/interface/shieldcon_done.mp3";
        const string k_RedFlagClassname = "team_CTF_redflag";
        const string k_BlueFlagClassname = "team_CTF_blueflag";
        const string k_NeutralFlagClassname = "team_CTF_neutralflag";
        const string k_RedPlayerClassname = "team_CTF_redplayer";
        const string k_BluePlayerClassname = "team_CTF_blueplayer";
        const string k_RedSpawnClassname = "team_CTF_redspawn";
        const string k_BlueSpawnClassname = "team_CTF_bluespawn";
        const int k_MaxTeamSpawnPoints = 32;
        const float k_TeamSpawnLiftUnits = 9f;
        const int k_NoPickup = 0;
        const int k_UseButtonSpawnflag = 1;
        const int k_RedOnlySpawnflag = 2;
        const int k_BlueOnlySpawnflag = 4;
        const int k_TriggerAlwaysDelayMs = 300;
        const int k_HurtStartOffSpawnflag = 1;
        const int k_HurtToggleSpawnflag = 2;
        const int k_HurtSilentSpawnflag = 4;
        const int k_HurtNoProtectionSpawnflag = 8;
        const int k_HurtSlowSpawnflag = 16;
        const int k_HurtSlowIntervalMs = 1000;
        const int k_HurtDefaultDamage = 5;
        const int k_FallToDeathDamage = -1;
        const int k_FallKillerTimeMs = 20000;
        const int k_FallKillerDebounceMs = 10000;
        const int k_PushSoundDebounceMs = 1500;
        const float k_TeleportSpeedUnits = 400f;
        const int k_TeleportHoldTimeMs = 160;
        const string k_HurtSound = "sound/weapons/force/speed.wav";
        const string k_FallingSound = "*falling1.wav";
        const string k_JumpSound = "sound/weapons/force/jump.wav";
        const int k_MaxChoices = 32;
        const float k_UseDistance = 1.6256f;
        const int k_UseDelayMs = 100;
        const int k_TelefragDamage = 100000;
        const int k_FrameTime = 100;
        const float k_LinkPad = 0.0254f;
        const int k_EntityReuseDelayMs = 1000;

        /// <summary>
        /// Collaborators used below: m_World carries client damage and effects, m_Host carries
        /// radius damage and client bounds, and m_Events carries sounds, debris and glass shatter.
        /// </summary>
        readonly ICombatWorld m_World;
        readonly IWorldEntityHost m_Host;
        readonly IWorldEntityEvents m_Events;
        readonly IWorldEntityScene m_Scene;
        readonly ItemTable m_Items;
        readonly WeaponDataTable m_Weapons;
        readonly WorldRules m_Rules;
        readonly System.Random m_Random;

        int m_FrameTime;
        int m_PreviousTime;

        void BreakableBrushDie(WorldEntity self, EntityRef inflictor, EntityRef attacker, int damage, MeansOfDeath mod)
        {
            // Cleared first, so any damage that reaches this entity during teardown stops at
            // DamageEntity's takedamage check.
            self.takedamage = false;
            Vector3 center = AbsCenter(self);
            UseTargets(self, attacker);
            // boltpoint2 holds the debris kind from SP_func_breakable: 0 spawns none, negative
            // values pick a built-in kind, and 1 uses the custom model name in debrisModel.
            if (self.boltpoint2 != 0)
            {
                m_Events.Debris(center, self.currentOrigin + self.mins, self.currentOrigin + self.maxs, self.boltpoint2, self.debrisModel, self.debrisSound);
            }
            // The debris box above is built from the spawn origin plus mins and maxs;
            // currentOrigin is moved to the centre only afterwards, so that box is not shifted.
            self.currentOrigin = center;
            if (self.splashDamage != 0)
            {
                // A dmgrad of 0 falls back to 128 units before conversion by WorldMath.Units.
                float radius = self.splashRadius != 0f ? self.splashRadius : k_DefaultSplashRadiusUnits;
                m_Host.RadiusDamage(center, attacker.client, self.splashDamage, WorldMath.Units(radius), MeansOfDeath.MOD_UNKNOWN);
                m_World.PlayEffect(k_ExplosionEffect, center, Vector3.up);
                m_Events.PlaySound(center, k_ExplosionSound);
            }
            if (!string.IsNullOrEmpty(self.breakSound))
            {
                m_Events.PlaySound(center, self.breakSound);
            }
            // Freed last, after targets, debris, splash and sounds have all used the entity's
            // fields.
            FreeEntity(self);
        }

        /// <summary>
        /// Scheduled by BreakableBrushUse; clearing think first makes it one-shot, then it breaks
        /// the brush with the stored other and activator and a nominal 100 damage.
        /// </summary>
        void BrushThink(WorldEntity self)
        {
            self.think = EntityThink.None;
            BreakableBrushDie(self, self.enemy, self.activator, k_UseDamage, MeansOfDeath.MOD_UNKNOWN);
        }

        /// <summary>
        /// Defers the break rather than dying at once: it stores the use arguments for BrushThink
        /// and adds wait to Time without scaling, so a wait of 250 breaks it 250 time units later.
        /// </summary>
        void BreakableBrushUse(WorldEntity self, EntityRef other, EntityRef activator)
        {
            self.activator = activator;
            self.enemy = other;
            self.think = EntityThink.BrushThink;
            self.nextthink = Time + (int)self.wait;
        }

        /// <summary>
        /// Reads break settings from spawn keys; health defaults to 1 and dmg and dmgrad default to
        /// 0, so by default one hit breaks it with no splash.
        /// </summary>
        void SP_func_breakable(WorldEntity ent)
        {
            SetBrushModel(ent);
            InitMover(ent);
            ent.spawnData.SpawnInt("health", "1", out ent.health);
            ent.spawnData.SpawnInt("dmg", "0", out ent.splashDamage);
            ent.spawnData.SpawnFloat("dmgrad", "0", out ent.splashRadius);
            ent.spawnData.SpawnFloat("wait", "0", out ent.wait);
            string debrisModel;
            ent.spawnData.SpawnString("debrismodel", "rock", out debrisModel);
            ent.spawnData.SpawnString("debrissound", string.Empty, out ent.debrisSound);
            ent.spawnData.SpawnString("breaksound", k_DefaultBreakSound, out ent.breakSound);
            // Setting boltpoint4 to 1 lets DamageEntity actually damage this mover; movers without
            // it are only used when hit.
            ent.boltpoint4 = 1;
            ent.debrisModel = null;
            // Maps the debrismodel key onto boltpoint2; any unlisted name, e.g. "metal", becomes 1
            // and is kept as a custom model name.
            switch (debrisModel)
            {
                case "rock":
                    ent.boltpoint2 = -1;
                    break;
                case "chunks":
                    ent.boltpoint2 = -2;
                    break;
                case "wood":
                    ent.boltpoint2 = -3;
                    break;
                case "glass":
                    ent.boltpoint2 = -4;
                    break;
                case "none":
                    ent.boltpoint2 = 0;
                    break;
                default:
                    ent.boltpoint2 = 1;
                    ent.debrisModel = debrisModel;
                    break;
            }
            ent.pos.trBase = ent.s_origin;
            ent.currentOrigin = ent.s_origin;
            // An explicit health of 0 would otherwise be treated as already dead; forcing 1 means
            // the first hit that does at least 1 damage breaks it.
            if (ent.health == 0)
            {
                ent.health = 1;
            }
            ent.moverState = MoverState.MOVER_POS1;
            ent.takedamage = (ent.spawnflags & k_InvincibleSpawnflag) == 0;
            ent.die = EntityDie.BreakableBrushDie;
            ent.use = EntityUse.BreakableBrushUse;
            ent.pain = EntityPain.BreakableBrushPain;
        }

        /// <summary>
        /// bolt_Head works as a one-shot latch, so a second die or use call, including one reached
        /// through UseTargets, cannot shatter the same pane twice.
        /// </summary>
        void GlassDie(WorldEntity self, EntityRef inflictor, EntityRef attacker, int damage, MeansOfDeath mod)
        {
            if (self.bolt_Head != 0)
            {
                return;
            }
            self.bolt_Head = 1;
            UseTargets(self, attacker);
            // The shatter radius is always the fixed 40 here, overriding any splash radius; pos1
            // and pos2 carry the impact point and push vector set by GlassUse or DamageEntity, and
            // boltpoint3 carries maxshards.
            self.splashRadius = k_GlassShatterRadiusUnits;
            m_Events.GlassShatter(self.number, self.pos1, self.pos2, self.splashRadius, self.boltpoint3);
            FreeEntity(self);
        }

        /// <summary>
        /// Turns a use into a shatter pushed away from the user: the push is the direction from the
        /// user's box centre to the glass box centre times 390, e.g. user centre (-2,0,0) and glass
        /// centre (0,0,0) give (390,0,0).
        /// </summary>
        void GlassUse(WorldEntity self, EntityRef other, EntityRef activator)
        {
            Vector3 center = (self.mins + self.maxs) * 0.5f;
            Vector3 otherCenter = Vector3.zero;
            if (other.ent != null)
            {
                otherCenter = (other.ent.mins + other.ent.maxs) * 0.5f;
            }
            else if (other.client != null)
            {
                Vector3 mins, maxs;
                m_Host.GetBounds(other.client, out mins, out maxs);
                otherCenter = (mins + maxs) * 0.5f;
            }
            self.pos1 = center;
            // If the two centres coincide, Unity's normalized returns the zero vector, so the
            // shatter has no push direction.
            self.pos2 = (center - otherCenter).normalized * k_GlassUseForce;
            GlassDie(self, other, activator, k_UseDamage, MeansOfDeath.MOD_UNKNOWN);
        }

        void SP_func_glass(WorldEntity ent)
        {
            SetBrushModel(ent);
            InitMover(ent);
            // This svFlags bit makes DamageEntity record the hit point and direction into pos1 and
            // pos2 before calling Die, which GlassDie then passes on.
            ent.svFlags = 134217728;
            ent.pos.trBase = ent.s_origin;
            ent.currentOrigin = ent.s_origin;
            if (ent.health == 0)
            {
                ent.health = 1;
            }
            // maxshards defaults to 0 and is kept in boltpoint3 for the shatter event.
            ent.spawnData.SpawnInt("maxshards", "0", out ent.boltpoint3);
            ent.boltpoint4 = 1;
            ent.moverState = MoverState.MOVER_POS1;
            ent.takedamage = (ent.spawnflags & k_InvincibleSpawnflag) == 0;
            ent.die = EntityDie.GlassDie;
            ent.use = EntityUse.GlassUse;
            ent.pain = EntityPain.GlassPain;
        }

        /// <summary>
        /// Makes a hidden usable brush solid again; with the player-blocks flag set, it retries
        /// every 100 ms while TestEntityPosition reports something in the way, so nothing is
        /// trapped inside.
        /// </summary>
        void FuncWaitReturnSolid(WorldEntity self)
        {
            if ((self.spawnflags & k_UsablePlayerBlocksSpawnflag) != 0 && TestEntityPosition(self))
            {
                self.think = EntityThink.func_wait_return_solid;
                self.nextthink = Time + k_UseDelayMs;
                return;
            }
            SetBrushModel(self);
            InitMover(self);
            self.pos.trBase = self.s_origin;
            self.currentOrigin = self.s_origin;
            // Clears the same svFlags and eFlags bits that FuncUsableUse and SP_func_usable set
            // when hiding the brush.
            self.svFlags &= ~1;
            self.eFlags &= ~128;
            self.use = EntityUse.func_usable_use;
            self.clipmask = 0;
        }

        /// <summary>
        /// Re-arms an always-on usable after its wait: svFlags bit 16 and the use handler come
        /// back, and think is cleared so this runs once per use.
        /// </summary>
        void FuncUsableThink(WorldEntity self)
        {
            if ((self.spawnflags & k_UsableAlwaysOnSpawnflag) != 0)
            {
                self.svFlags |= 16;
                self.use = EntityUse.func_usable_use;
                self.think = EntityThink.None;
            }
        }

        /// <summary>
        /// Two modes: always-on brushes fire targets and go unusable until FuncUsableThink re-arms
        /// them after wait seconds (a wait of 0 never re-arms); other brushes toggle on count.
        /// </summary>
        void FuncUsableUse(WorldEntity self, EntityRef other, EntityRef activator)
        {
            if ((self.spawnflags & k_UsableAlwaysOnSpawnflag) != 0)
            {
                self.svFlags &= ~16;
                self.use = EntityUse.None;
                UseTargets(self, activator);
                if (self.wait != 0f)
                {
                    self.think = EntityThink.func_usable_think;
                    self.nextthink = Time + (int)(self.wait * k_MillisecondsPerSecond);
                }
                return;
            }
            // Toggle trace: spawned solid with count 1, the first use hides it, sets count 0 and
            // fires targets; the second use sets count 1 and restores it, without firing targets.
            if (self.count == 0)
            {
                self.count = 1;
                FuncWaitReturnSolid(self);
                return;
            }
            self.contents = 0;
            self.clipmask = 0;
            self.svFlags |= 1;
            self.eFlags |= 128;
            self.count = 0;
            LinkEntity(self);
            UseTargets(self, activator);
            self.think = EntityThink.None;
            self.nextthink = -1;
        }

        /// <summary>
        /// Any surviving hit acts as a use, so each damaging shot toggles a shootable usable brush.
        /// </summary>
        void FuncUsablePain(WorldEntity self, EntityRef attacker, int damage)
        {
            Use(self, attacker, attacker);
        }

        /// <summary>
        /// Death toggles once more and then stops further damage by clearing takedamage.
        /// </summary>
        void FuncUsableDie(WorldEntity self, EntityRef inflictor, EntityRef attacker, int damage, MeansOfDeath mod)
        {
            self.takedamage = false;
            Use(self, inflictor, attacker);
        }

        /// <summary>
        /// count 1 means visible and solid; the start-off flag applies the same hidden state
        /// FuncUsableUse sets, with count 0, so the first use makes it appear.
        /// </summary>
        void SP_func_usable(WorldEntity self)
        {
            SetBrushModel(self);
            InitMover(self);
            self.pos.trBase = self.s_origin;
            self.currentOrigin = self.s_origin;
            self.count = 1;
            if ((self.spawnflags & k_UsableStartOffSpawnflag) != 0)
            {
                self.contents = 0;
                self.clipmask = 0;
                self.svFlags |= 1;
                self.eFlags |= 128;
                self.count = 0;
            }
            self.svFlags |= 16;
            self.use = EntityUse.func_usable_use;
            // Only brushes with a nonzero health key become shootable, routing pain and death to
            // the usable handlers.
            if (self.health != 0)
            {
                self.takedamage = true;
                self.die = EntityDie.func_usable_die;
                self.pain = EntityPain.func_usable_pain;
            }
            LinkEntity(self);
        }

        /// <summary>
        /// Public entry for damage from combat code: targets that are not live WorldEntity
        /// instances are ignored, and the attacking client stands in as both inflictor and
        /// attacker.
        /// </summary>
        public void Damage(IDamageableWorldEntity target, ICombatEntity attacker, Vector3 direction, Vector3 point, int damage, int dflags, MeansOfDeath mod)
        {
            WorldEntity entity = target as WorldEntity;
            if (entity != null && entity.inuse)
            {
                EntityRef source = attacker != null ? EntityRef.Client(attacker) : EntityRef.None;
                DamageEntity(entity, source, source, direction, point, damage, dflags, mod);
            }
        }

        /// <summary>
        /// Pipeline order matters: mover check, handicap scaling, the protection flag, a minimum of
        /// 1, DEMP2 reduction, then pain or death.
        /// </summary>
        void DamageEntity(WorldEntity targ, EntityRef inflictor, EntityRef attacker, Vector3 dir, Vector3 point, int damage, int dflags, MeansOfDeath mod)
        {
            if (!targ.takedamage)
            {
                return;
            }
            // Movers without boltpoint4 set to 1, e.g. shootable doors, are used instead of
            // damaged, and only while resting at MOVER_POS1.
            if (targ.eType == EntityType.ET_MOVER && targ.boltpoint4 != 1)
            {
                if (targ.use != EntityUse.None && targ.moverState == MoverState.MOVER_POS1)
                {
                    Use(targ, inflictor, attacker);
                }
                return;
            }
            if (attacker.client != null)
            {
                // Integer handicap scaling, e.g. 40 damage with stats[8] of 50 gives 40*50/100 =
                // 20.
                damage = damage * attacker.client.ps.stats[8] / k_HandicapBase;
            }
            // flags bit 16 on the target blocks all damage unless dflags bit 8 is set.
            if ((dflags & 8) == 0 && (targ.flags & 16) != 0)
            {
                return;
            }
            // The minimum of 1 is applied after handicap scaling, so a small hit never rounds down
            // to nothing.
            if (damage < 1)
            {
                damage = 1;
            }
            int take = damage;
            if (mod == MeansOfDeath.MOD_DEMP2 || mod == MeansOfDeath.MOD_DEMP2_ALT)
            {
                // DEMP2 damage is divided by 3 but kept at least 1, e.g. 10 becomes 3 and 2
                // becomes 1.
                take = Mathf.Max(take / k_Demp2HealthDivisor, 1);
            }
            targ.health -= take;
            if (targ.health > 0)
            {
                Pain(targ, attacker, take);
                return;
            }
            if (targ.health < k_MinHealth)
            {
                targ.health = k_MinHealth;
            }
            if ((targ.svFlags & 134217728) != 0)
            {
                targ.pos1 = point;
                targ.pos2 = dir.sqrMagnitude > 0f ? dir.normalized : Vector3.zero;
            }
            targ.enemy = attacker;
            Die(targ, inflictor, attacker, take, mod);
        }

        /// <summary>
        /// Only the usable-brush and shield pain kinds react; any other pain value returns without
        /// effect.
        /// </summary>
        void Pain(WorldEntity self, EntityRef attacker, int damage)
        {
            if (self.pain == EntityPain.func_usable_pain)
            {
                FuncUsablePain(self, attacker, damage);
                return;
            }
            if (self.pain == EntityPain.ShieldPain)
            {
                ShieldPain(self, attacker, damage);
            }
        }

        /// <summary>
        /// Dispatches on the die enum; an unknown value leaves the entity in place with health at
        /// or below zero.
        /// </summary>
        void Die(WorldEntity self, EntityRef inflictor, EntityRef attacker, int damage, MeansOfDeath mod)
        {
            switch (self.die)
            {
                case EntityDie.BreakableBrushDie:
                    BreakableBrushDie(self, inflictor, attacker, damage, mod);
                    return;
                case EntityDie.GlassDie:
                    GlassDie(self, inflictor, attacker, damage, mod);
                    return;
                case EntityDie.func_usable_die:
                    FuncUsableDie(self, inflictor, attacker, damage, mod);
                    return;
                case EntityDie.ShieldDie:
                    ShieldDie(self, inflictor, attacker, damage, mod);
                    return;
                case EntityDie.turret_die:
                    TurretDie(self, inflictor, attacker, damage, mod);
                    return;
                default:
                    return;
            }
        }

        /// <summary>
        /// Forwards damage to a client through m_World, passing the attacker only when it is an
        /// in-use client.
        /// </summary>
        void DamageClient(ICombatEntity targ, EntityRef attacker, int damage, int dflags, MeansOfDeath mod)
        {
            DamageRequest request = default(DamageRequest);
            request.target = targ;
            request.attacker = attacker.client != null && attacker.client.IsInUse ? attacker.client : null;
            request.damage = damage;
            request.dflags = dflags;
            request.mod = mod;
            m_World.Damage(in request);
        }

        /// <summary>
        /// Blocked handler for doors: damages the blocker, crediting the activator if it is a live
        /// client and otherwise the door itself.
        /// </summary>
        void BlockedDoor(WorldEntity ent, ICombatEntity other)
        {
            if (ent.damage != 0)
            {
                EntityRef attacker = ent.activator.client != null && ent.activator.client.IsInUse ? ent.activator : (EntityRef)ent;
                DamageClient(other, attacker, ent.damage, 10, MeansOfDeath.MOD_CRUSH);
            }
            if ((ent.spawnflags & k_CrusherSpawnflag) != 0)
            {
                return;
            }
            // Non-crusher doors call UseBinaryMover with the blocking client as activator.
            UseBinaryMover(ent, (EntityRef)ent, EntityRef.Client(other));
        }

        /// <summary>
        /// Spectators never open doors, and touches are ignored while the door is already moving
        /// from pos1 to pos2.
        /// </summary>
        void TouchDoorTrigger(WorldEntity ent, EntityRef other)
        {
            if (other.client != null && other.client.Team == Jk2Team.TEAM_SPECTATOR)
            {
                return;
            }
            if (ent.parent.moverState != MoverState.MOVER_1TO2)
            {
                UseBinaryMover(ent.parent, (EntityRef)ent, other);
            }
        }

        /// <summary>
        /// Spawns one trigger for the whole door team: takedamage is copied along the team chain,
        /// the chain's absolute bounds are merged, and the result is padded on its thinnest axis.
        /// </summary>
        void ThinkSpawnNewDoorTrigger(WorldEntity ent)
        {
            if (ent.takedamage)
            {
                for (WorldEntity other = ent; other != null; other = other.teamchain)
                {
                    other.takedamage = true;
                }
            }
            Vector3 mins = ent.absmin;
            Vector3 maxs = ent.absmax;
            for (WorldEntity other = ent.teamchain; other != null; other = other.teamchain)
            {
                mins = Vector3.Min(mins, other.absmin);
                maxs = Vector3.Max(maxs, other.absmax);
            }
            // Picks the thinnest axis, keeping the lower index on ties; e.g. extents of 8, 128 and
            // 64 choose axis 0, which then grows by 120 units on each side.
            int best = 0;
            for (int i = 1; i < 3; i++)
            {
                if (maxs[i] - mins[i] < maxs[best] - mins[best])
                {
                    best = i;
                }
            }
            maxs[best] += WorldMath.Units(k_DoorTriggerPadUnits);
            mins[best] -= WorldMath.Units(k_DoorTriggerPadUnits);
            WorldEntity trigger = Spawn();
            trigger.classname = "door_trigger";
            trigger.mins = mins;
            trigger.maxs = maxs;
            trigger.parent = ent;
            trigger.contents = 1024;
            trigger.touch = EntityTouch.Touch_DoorTrigger;
            // The chosen axis is stored in the trigger's count.
            trigger.count = best;
            LinkEntity(trigger);
            // Brings every team member to the master's state once the trigger exists.
            MatchTeam(ent, ent.moverState, Time);
        }

        void ThinkMatchTeam(WorldEntity ent)
        {
            MatchTeam(ent, ent.moverState, Time);
        }

        /// <summary>
        /// Defaults: speed 400, wait 2 seconds stored as 2000 ms, lip 8, crush damage 2; pos2 is
        /// pos1 moved along movedir by MoveDistance with the lip.
        /// </summary>
        void SP_func_door(WorldEntity ent)
        {
            ReadMoverSounds(ent);
            ent.blocked = EntityBlocked.Blocked_Door;
            if (ent.speed == 0f)
            {
                ent.speed = 400f;
            }
            if (ent.wait == 0f)
            {
                ent.wait = 2f;
            }
            ent.wait *= k_MillisecondsPerSecond;
            float lip;
            ent.spawnData.SpawnFloat("lip", "8", out lip);
            ent.spawnData.SpawnInt("dmg", "2", out ent.damage);
            ent.pos1 = ent.s_origin;
            SetBrushModel(ent);
            SetMovedir(ref ent.s_angles, out ent.movedir);
            ent.pos2 = ent.pos1 + ent.movedir * MoveDistance(ent, lip);
            if ((ent.spawnflags & k_StartOpenSpawnflag) != 0)
            {
                Vector3 temp = ent.pos2;
                ent.pos2 = ent.s_origin;
                ent.pos1 = temp;
            }
            InitMover(ent);
            ent.nextthink = Time + k_FrameTime;
            // Only the team master gets a think; a door with a health key or a targetname gets no
            // touch trigger, so it must be shot or targeted to open.
            if (!ent.IsTeamSlave)
            {
                int health;
                ent.spawnData.SpawnInt("health", "0", out health);
                if (health != 0)
                {
                    ent.takedamage = true;
                }
                if (ent.targetname != null || health != 0)
                {
                    ent.think = EntityThink.Think_MatchTeam;
                }
                else
                {
                    ent.think = EntityThink.Think_SpawnNewDoorTrigger;
                }
            }
        }

        /// <summary>
        /// Keeps a raised plat up: for plats without delay, each live client touch at pos2 pushes
        /// nextthink to Time+1000, postponing the next think while touches continue.
        /// </summary>
        void TouchPlat(WorldEntity ent, EntityRef other)
        {
            if (other.client == null || other.client.Health <= 0)
            {
                return;
            }
            // Plats with delay ignore touches at the top and, at the bottom, while their pending
            // think is still ahead.
            if (ent.delay != 0 && ent.moverState == MoverState.MOVER_POS2)
            {
                return;
            }
            if (ent.delay != 0 && ent.moverState == MoverState.MOVER_POS1 && ent.nextthink >= Time)
            {
                return;
            }
            if (ent.moverState == MoverState.MOVER_POS2)
            {
                ent.nextthink = Time + k_PlatStayUpMs;
            }
        }

        /// <summary>
        /// Starts a plat only from its bottom position; with delay set, it also waits until
        /// last_move_time has passed.
        /// </summary>
        void TouchPlatCenterTrigger(WorldEntity ent, EntityRef other)
        {
            if (other.client == null || ent.parent.moverState != MoverState.MOVER_POS1)
            {
                return;
            }
            if (ent.parent.delay != 0 && ent.parent.last_move_time >= Time)
            {
                return;
            }
            UseBinaryMover(ent.parent, (EntityRef)ent, other);
        }

        /// <summary>
        /// Builds the boarding trigger from the plat's bottom-position bounds, inset 33 units on x
        /// and z and raised 8 units on top.
        /// </summary>
        void SpawnPlatTrigger(WorldEntity ent)
        {
            WorldEntity trigger = Spawn();
            trigger.classname = "plat_trigger";
            trigger.touch = EntityTouch.Touch_PlatCenterTrigger;
            trigger.contents = 1024;
            trigger.parent = ent;
            float inset = WorldMath.Units(k_PlatTriggerInsetUnits);
            Vector3 tmin = ent.pos1 + ent.mins + new Vector3(inset, 0f, inset);
            Vector3 tmax = ent.pos1 + ent.maxs + new Vector3(-inset, WorldMath.Units(k_PlatTriggerRaiseUnits), -inset);
            // A plat too narrow for the inset collapses the trigger to a 1-unit slab at its
            // centre, e.g. a 64-wide plat gives tmin 1 and tmax -1, so the trigger becomes 0 to 1
            // unit.
            if (tmax.x <= tmin.x)
            {
                tmin.x = ent.pos1.x + (ent.mins.x + ent.maxs.x) * 0.5f;
                tmax.x = tmin.x + WorldMath.Units(1f);
            }
            if (tmax.z <= tmin.z)
            {
                tmin.z = ent.pos1.z + (ent.mins.z + ent.maxs.z) * 0.5f;
                tmax.z = tmin.z + WorldMath.Units(1f);
            }
            trigger.mins = tmin;
            trigger.maxs = tmax;
            LinkEntity(trigger);
        }
    }
}
