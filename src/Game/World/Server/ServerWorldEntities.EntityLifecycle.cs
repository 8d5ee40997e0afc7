/*
 * Drives each server world entity's callbacks and keeps its physics body and network state in step
 * with its fields. RunThink, Use and Touch dispatch the value stored on an entity to the matching
 * handler. LinkEntity computes padded absolute bounds, binds a kinematic body on first need
 * through EnsureBody, and pushes solidity and pose to the scene. UnlinkEntity and FreeEntity only
 * make that body non-solid or hidden. Spawn reuses an idle, unpublished, bodiless slot after a
 * one-second grace or appends a new number. PublishStates builds each entity's network state and
 * sends only changes and removals.
 */
using System;

using UnityEngine;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Server;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.World.Shared;

namespace Synotia.JediArena.Runtime.Game.World.Server
{
    /// <summary>
    /// Serverseitige Welt-Entities: Think/Use/Touch-Dispatch, Linken der kinematischen Bodies
    /// und ereignisgesteuerte Veröffentlichung der Entity-Zustände.
    /// </summary>
    public sealed partial class ServerWorldEntities : IGametypeWorldEntities, IServerWorldEntities
    {
        /// <summary>
        /// BuildState turns this eFlags bit into the ItemPlaceholder state flag.
        /// </summary>
        private const int EF_RESPAWNING = 4194304;   // a pickedUp item still counting down its respawn timer

        /// <summary>
        /// 1 UU in Meter.
        /// </summary>
        private const float UnitToMeters = 0.0254f;

        // 0=Heal,1=Jump,2=Speed,3=Push,4=Pull,5=MindTrick,6=Grip,7=Lightning,8=DarkRage,
        // 9=Protect,10=Absorb,11=TeamHeal,12=TeamReplenish,13=Drain,14=Seeing,15=SaberAttack,16=SaberDefend,17=SaberThrow
        private static readonly string[] s_HolocronPowerNames =
        {
            "Heal", "Jump", "Speed", "Push", "Pull", "Mind Trick", "Grip", "Lightning", "Dark Rage",
            "Protect", "Absorb", "Team Heal", "Team Replenish", "Drain", "Seeing", "Saber Attack",
            "Saber Defend", "Saber Throw"
        };

        /// <summary>
        /// The sentry box is 16 x 24 x 16 units converted to metres, with height on y. For example,
        /// 8 * 0.0254 = 0.2032 m and 24 * 0.0254 = 0.6096 m.
        /// </summary>
        private static readonly Vector3 s_SentryMins = new(-8f * UnitToMeters, 0f, -8f * UnitToMeters);
        private static readonly Vector3 s_SentryMaxs = new(8f * UnitToMeters, 24f * UnitToMeters, 8f * UnitToMeters);

        /// <summary>
        /// The shield placement box is 8 x 4 x 8 units, that is ±0.1016 m on x and z, and 0..0.1016
        /// m on y.
        /// </summary>
        private static readonly Vector3 s_ShieldPlaceMins = new(-4f * UnitToMeters, 0f, -4f * UnitToMeters);
        private static readonly Vector3 s_ShieldPlaceMaxs = new(4f * UnitToMeters, 4f * UnitToMeters, 4f * UnitToMeters);

        private static readonly string[] s_GametypeNames =
        {
            "ffa", "holocron", "jedimaster", "duel", "single", "team", "saga", "ctf", "cty"
        };

        /// <summary>
        /// 40 x 52 x 40 units, converted with the same 0.0254 factor: about 1.016 m x 1.3208 m x
        /// 1.016 m.
        /// </summary>
        private static readonly Vector3 s_TriggerRange = new(40f * 0.0254f, 52f * 0.0254f, 40f * 0.0254f);
        private static readonly Vector3 s_VecUp = new(0.0f, -1.0f, 0.0f);
        private static readonly Vector3 s_VecDown = new(0.0f, -2.0f, 0.0f);

        /// <summary>
        /// Pairs a combat entity with an origin and a yaw delta.
        /// </summary>
        private struct PushedClient
        {
            public ICombatEntity ent;
            public Vector3 origin;
            public int deltayaw;
        }

        private void RunThink(WorldEntity ent)
        {
            int thinktime = ent.nextthink;
            // A nextthink of zero or less means no think is scheduled. Example: with nextthink
            // 1500, Time 1499 waits and Time 1500 runs the think.
            if (thinktime <= 0 || thinktime > Time) return;

            ent.nextthink = 0; //jk2sp g_active.cs's G_RunThink sets self->nextthink = 0 BEFORE self->think() so a think that re-arms within its own body isn't immediately clobbered on the next RunThink
            switch (ent.think)
            {
                case EntityThink.G_FreeEntity: FreeEntity(ent); break;
                case EntityThink.ReturnToPos1: ReturnToPos1(ent); break;
                case EntityThink.Think_SpawnNewDoorTrigger: ThinkSpawnNewDoorTrigger(ent); break;
                case EntityThink.Think_MatchTeam: ThinkMatchTeam(ent); break;
                case EntityThink.Think_BeginMoving: ThinkBeginMoving(ent); break;
                case EntityThink.Think_SetupTrainTargets: ThinkSetupTrainTargets(ent); break;
                case EntityThink.BrushThink: BrushThink(ent); break;
                case EntityThink.func_wait_return_solid: FuncWaitReturnSolid(ent); break;
                case EntityThink.func_usable_think: FuncUsableThink(ent); break;
                case EntityThink.multi_wait: MultiWait(ent); break;
                case EntityThink.trigger_always_think: TriggerAlwaysThink(ent); break;
                case EntityThink.AimAtTarget: AimAtTarget(ent); break;
                case EntityThink.func_timer_think: FuncTimerThink(ent); break;
                case EntityThink.Think_Target_Delay: ThinkTargetDelay(ent); break;
                case EntityThink.fx_runner_think: FxRunnerThink(ent); break;
                case EntityThink.fx_runner_link: FxRunnerLink(ent); break;
                case EntityThink.check_recharge: CheckRecharge(ent); break;
                case EntityThink.FinishSpawningItem: FinishSpawningItem(ent); break;
                case EntityThink.RespawnItem: RespawnItem(ent); break;
                case EntityThink.CreateShield: CreateShield(ent); break;
                case EntityThink.ShieldThink: ShieldThink(ent); break;
                case EntityThink.ShieldGoSolid: ShieldGoSolid(ent); break;
                case EntityThink.pas_think: PasThink(ent); break;
                case EntityThink.sentryExpire: SentryExpire(ent); break;
                case EntityThink.Team_DroppedFlagThink: TeamDroppedFlagThink(ent); break;
                case EntityThink.HolocronThink: HolocronThink(ent); break;
                case EntityThink.JMSaberThink: JMSaberThink(ent); break;
                // An unknown or None think is only logged. Because nextthink was already cleared,
                // it is not retried each frame.
                default: Printf($"NULL ent->think ({ent.classname})"); return;
            }
        }

        /// <summary>
        /// jk2mp's G___Use switch — rufende Entity + Aktivierende Entity/Client.
        /// </summary>
        private void Use(WorldEntity ent, EntityRef other, EntityRef activator)
        {
            // Use values without a case fall through silently, so an entity with use None ignores
            // activation.
            switch (ent.use)
            {
                case EntityUse.Use_BinaryMover: UseBinaryMover(ent, other, activator); break;
                case EntityUse.BreakableBrushUse: BreakableBrushUse(ent, other, activator); break;
                case EntityUse.GlassUse: GlassUse(ent, other, activator); break;
                case EntityUse.func_usable_use: FuncUsableUse(ent, other, activator); break;
                case EntityUse.Use_Multi: UseMulti(ent, other, activator); break;
                case EntityUse.Use_target_push: UseTargetPush(ent, other, activator); break;
                case EntityUse.hurt_use: HurtUse(ent, other, activator); break;
                case EntityUse.func_timer_use: FuncTimerUse(ent, other, activator); break;
                case EntityUse.Use_Target_Give: UseTargetGive(ent, other, activator); break;
                case EntityUse.Use_target_remove_powerups: UseTargetRemovePowerups(ent, other, activator); break;
                case EntityUse.Use_Target_Delay: UseTargetDelay(ent, other, activator); break;
                case EntityUse.Use_Target_Score: UseTargetScore(ent, other, activator); break;
                case EntityUse.Use_Target_Print: UseTargetPrint(ent, other, activator); break;
                case EntityUse.Use_Target_Speaker: UseTargetSpeaker(ent, other, activator); break;
                case EntityUse.target_teleporter_use: TargetTeleporterUse(ent, other, activator); break;
                case EntityUse.target_relay_use: TargetRelayUse(ent, other, activator); break;
                case EntityUse.target_kill_use: TargetKillUse(ent, other, activator); break;
                case EntityUse.fx_runner_use: FxRunnerUse(ent, other, activator); break;
                case EntityUse.shield_power_converter_use: ShieldPowerConverterUse(ent, other, activator); break;
                case EntityUse.Use_Item: UseItem(ent, other, activator); break;
            }
        }

        /// <summary>
        /// jk2mp's G___Touch.
        /// </summary>
        private void Touch(WorldEntity ent, EntityRef other)
        {
            // As in Use, touch values without a case do nothing.
            switch (ent.touch)
            {
                case EntityTouch.Touch_DoorTrigger: TouchDoorTrigger(ent, other); break;
                case EntityTouch.Touch_Plat: TouchPlat(ent, other); break;
                case EntityTouch.Touch_PlatCenterTrigger: TouchPlatCenterTrigger(ent, other); break;
                case EntityTouch.Touch_Button: TouchButton(ent, other); break;
                case EntityTouch.Touch_Multi: TouchMulti(ent, other); break;
                case EntityTouch.trigger_push_touch: TriggerPushTouch(ent, other); break;
                case EntityTouch.trigger_teleporter_touch: TriggerTeleporterTouch(ent, other); break;
                case EntityTouch.hurt_touch: HurtTouch(ent, other); break;
                case EntityTouch.Touch_Item: TouchItem(ent, other); break;
                case EntityTouch.ShieldTouch: ShieldTouch(ent, other); break;
                case EntityTouch.SentryTouch: SentryTouch(ent, other); break;
                case EntityTouch.HolocronTouch: HolocronTouch(ent, other); break;
                case EntityTouch.JMSaberTouch: JMSaberTouch(ent, other); break;
            }
        }

        /// <summary>
        /// jk2mp's trap_LinkEntity → SV_LinkEntity, angepasst an das kinematische Unity-Physics-Rig.
        /// </summary>
        private void LinkEntity(WorldEntity ent)
        {
            // Any nonzero angle on any axis counts as rotated.
            bool rotated = ent.currentAngles != Vector3.zero;
            if (ent.bmodel && rotated)
            {
                // rotiertes Brush-Modell → konstante Erweiterung um den Radius der Bounds
                float radius = WorldMath.RadiusFromBounds(ent.mins, ent.maxs);
                // The result is a cube of half-size radius around the origin, so it covers every
                // orientation of the brush.
                Vector3 half = new Vector3(radius, radius, radius);
                ent.absmin = ent.currentOrigin - half;
                ent.absmax = ent.currentOrigin + half;
            }
            else
            {
                // Unrotated or non-brush entities use their local mins and maxs offset by the
                // current origin.
                ent.absmin = ent.currentOrigin + ent.mins;
                ent.absmax = ent.currentOrigin + ent.maxs;
            }

            // Both paths are widened by k_LinkPad on every axis.
            Vector3 pad = new Vector3(k_LinkPad, k_LinkPad, k_LinkPad);
            ent.absmin -= pad;
            ent.absmax += pad;

            ent.linked = true;

            // EnsureBody binds a body only once, and only for brush models or solid contents.
            // Other entities stay bodiless, and the scene calls below are skipped.
            EnsureBody(ent);
            if (ent.hasBody)
            {
                bool solid = IsSolid(ent);
                m_Scene.SetBodySolid(ent.number, solid);
                // The pose is relative to bodyOrigin captured at bind time. Example: bound at
                // (0,1,0) and now at (0,3,0), the body is moved by (0,2,0).
                m_Scene.SetBodyPose(ent.number, ent.currentOrigin - ent.bodyOrigin, ent.currentAngles);
            }
        }

        /// <summary>jk2mp's trap_UnlinkEntity → SV_UnlinkEntity: der Body wird nicht-solide,
        /// eFlags bleibt unberührt.</summary>
        private void UnlinkEntity(WorldEntity ent)
        {
            // The body is kept and only made non-solid; the next LinkEntity restores its solidity.
            ent.linked = false;
            if (ent.hasBody) m_Scene.SetBodySolid(ent.number, false);
        }


        /// <summary>
        /// jk2mp's trap_SetBrushModel: übernimmt die Bounds des BSP-Sub-Models aus den Spawn-Daten
        /// und linkt die Entity als Brush-Modell.
        /// </summary>
        private void SetBrushModel(WorldEntity ent)
        {
            // Without spawn data carrying a sub-model, the entity is only logged. It is left
            // unlinked with its bounds unchanged.
            if (ent.spawnData == null || !ent.spawnData.HasModel)
            {
                Printf($"{ent.classname} ohne BSP-Sub-Model (model \"*N\")");
                return;
            }

            ent.brushModel = new BrushModel(ent.spawnData);
            ent.mins = ent.brushModel.Mins;
            ent.maxs = ent.brushModel.Maxs;
            ent.bmodel = true;
            // Contents of -1 set every bit, so IsSolid becomes true once the brush is linked.
            ent.contents = -1;

            LinkEntity(ent);
        }

        /// <summary>
        /// jk2mp's G_FreeEntity.
        /// </summary>
        private void FreeEntity(WorldEntity ent)
        {
            // The entity is unlinked first so its body stops colliding, then hidden. The body is
            // not released, so hasBody stays true.
            UnlinkEntity(ent);
            if (ent.hasBody)
                m_Scene.SetBodyVisible(ent.number, false);

            ent.inuse = false;
            // Spawn waits 1000 ms after this stamp before reusing the slot.
            ent.freetime = Time;
            ent.classname = "freed";
            ent.nextthink = 0;
            ent.think = EntityThink.None;
            ent.touch = EntityTouch.None;
            ent.use = EntityUse.None;
            ent.takedamage = false;
        }

        /// <summary>
        /// jk2mp's G_Spawn.
        /// </summary>
        private WorldEntity Spawn()
        {
            // one WorldEntity per logical entity index. Reuse any inactive entry
            // (spawnData == null, so never a loaded-geometry entity) — otherwise grow.
            for (int i = 0; i < m_Entities.Count; i++)
            {
                WorldEntity candidate = m_Entities[i];
                // A slot is reused only if it carries no loaded map data, is not in use, has had
                // its removal published, has no body, and was freed at least 1000 ms ago.
                if (candidate != null
                    && candidate.spawnData == null
                    && !candidate.inuse
                    && !candidate.isPublished 
                    && !candidate.hasBody
                    && Time - candidate.freetime >= 1000)
                {
                    // A brand-new object replaces the old one, so every field except number, inuse
                    // and classname returns to its default.
                    var fresh = new WorldEntity { number = candidate.number, inuse = true, classname = "noclass" };
                    m_Entities[i] = fresh;
                    return fresh;
                }
            }

            // Example: with 10 entries in m_Entities, the new entity gets number 74.
            int nextNumber = 64 + m_Entities.Count;
            // Only numbers up to 1021 are handed out.
            if (nextNumber >= 1022)
                throw new InvalidOperationException("G_Spawn: no free entities");

            var created = new WorldEntity { number = nextNumber, inuse = true, classname = "noclass" };
            m_Entities.Add(created);
            return created;
        }

        /// <summary>
        /// Solidity needs both a linked entity and bit 1 of contents.
        /// </summary>
        private static bool IsSolid(WorldEntity ent) => ent.linked && (ent.contents & 1) != 0;

        /// <summary>Legt beim allerersten Link einen kinematischen Unity-Body (+ passenden Collider) an,
        /// sofern die Entity ein Brush-Modell oder solide ist.</summary>
        private void EnsureBody(WorldEntity ent)
        {
            // Unlike IsSolid, this check ignores linked, so a solid entity gets a body even before
            // it counts as solid.
            bool solid = (ent.contents & 1) != 0;
            if (ent.hasBody || (!ent.bmodel && !solid)) return;

            // Without spawn data, -1 is passed for both model and firstLine.
            int model = ent.spawnData != null ? ent.spawnData.model : -1;
            int firstLine = ent.spawnData != null ? ent.spawnData.firstLine : -1;
            // Brush models are bound at their spawn origin and others at their current origin.
            // LinkEntity later subtracts this origin to pose the body.
            ent.bodyOrigin = ent.bmodel ? ent.s_origin : ent.currentOrigin;
            m_Scene.BindBody(ent.number, model, firstLine, ent.bodyOrigin, ent.mins, ent.maxs, solid);
            ent.hasBody = true;
        }

        /// <summary>Nur inuse, replizierte Entitäten werden veröffentlicht, ereignisgesteuert —
        /// bei unverändertem Zustand geht nichts raus.</summary>
        private void PublishStates()
        {
            for (int i = 0; i < m_Entities.Count; i++)
            {
                WorldEntity ent = m_Entities[i];
                if (ent == null) continue;

                // A freed or non-replicated entity that had been published gets exactly one
                // removal event, and afterwards nothing more.
                if (!ent.inuse || !ent.isReplicated)
                {
                    if (ent.isPublished)
                    {
                        ent.isPublished = false;
                        m_Events.RemoveEntityState(ent.number);
                    }
                    continue;
                }

                WorldEntityState state = BuildState(ent);
                // A state goes out on first publication or whenever it differs from the last copy
                // sent.
                if (ent.isPublished == false || !state.Equals(ent.publishedState))
                {
                    ent.isPublished = true;
                    // The sent state is stored as the comparison base for the next call.
                    ent.publishedState = state;
                    m_Events.PublishEntityState(in state);
                }
            }
        }

        private static WorldEntityState BuildState(WorldEntity ent)
        {
            // HasPos is always set, so pos is always part of the state.
            var flags = WorldEntityStateFlags.HasPos;
            if (IsSolid(ent)) flags |= WorldEntityStateFlags.Solid;

            bool isEmptySubModel = ent.bmodel && ent.contents == 1024;
            bool isLifelessHolocron = ent.eType == EntityType.ET_HOLOCRON && ent.modelindex == 0;
            // NoDraw is set in three cases: eFlags shares a bit with k_HolocronModelOffset, a
            // brush has contents exactly 1024, or a holocron has modelindex 0.
            if ((ent.eFlags & k_HolocronModelOffset) != 0 || isEmptySubModel || isLifelessHolocron)
                flags |= WorldEntityStateFlags.NoDraw;
            if ((ent.eFlags & EF_RESPAWNING) != 0) flags |= WorldEntityStateFlags.ItemPlaceholder;
            if (!string.IsNullOrEmpty(ent.loopSound)) flags |= WorldEntityStateFlags.LoopSound;

            // apos is sent only when it moves or has a nonzero base. Otherwise a default
            // Trajectory is stored, so idle angles never cause a state change.
            bool hasApos = (ent.apos.trType != TrajectoryType.TR_STATIONARY || ent.apos.trBase != Vector3.zero);
            if (hasApos) flags |= WorldEntityStateFlags.HasApos;

            bool triggerPush = ent.eType == EntityType.ET_PUSH_TRIGGER;
            if (triggerPush) flags |= WorldEntityStateFlags.HasOrigin2;

            // Items without spawn data carry their item index as modelindex, truncated to ushort.
            bool itemPlaceholder = ent.eType == EntityType.ET_ITEM && ent.spawnData == null;
            if (itemPlaceholder) flags |= WorldEntityStateFlags.HasModelIndex;

            return new WorldEntityState
            {
                entityNumber = (ushort)ent.number,
                flags = flags,
                pos = ent.pos,
                apos = hasApos ? ent.apos : new Trajectory(),
                origin2 = triggerPush ? ent.s_origin2 : Vector3.zero,
                modelindex = itemPlaceholder ? (ushort)ent.item : (ushort)0
            };
        }

        private float RandomFloat() => (float)m_Random.NextDouble();
        /// <summary>
        /// Rescales RandomFloat around zero: 0 maps to -1, 0.5 to 0, and 0.75 to 0.5.
        /// </summary>
        private float CRandom() => 2.0f * (RandomFloat() - 0.5f);

        /// <summary>
        /// All diagnostics from this class go out as Unity warnings prefixed with the class name.
        /// </summary>
        private static void Printf(string message) =>
            Debug.LogWarning($"[{nameof(ServerWorldEntities)}] {message}");
    }

    /// <summary>
    /// Refers to either a world entity or a client, or to neither for a missing activator.
    /// </summary>
    public readonly struct EntityRef
    {
        public readonly WorldEntity ent;
        public readonly ICombatEntity client;

        // a single explicit concept (null entity + null client) for a missing activator
        public static EntityRef None => default;
        public bool IsNone => ent == null && client == null;

        /// <summary>A missing activator reports ENTITYNUM_NONE (1023).</summary>
        public int Number => client != null ? client.EntityNumber : (ent != null ? ent.number : 1023);

        private EntityRef(WorldEntity ent, ICombatEntity client)
        {
            this.ent = ent;
            this.client = client;
        }

        /// <summary>
        /// Clients need this explicit factory, while a WorldEntity converts implicitly, so handlers
        /// can pass an entity straight into an EntityRef parameter.
        /// </summary>
        public static EntityRef Client(ICombatEntity client) => new(null, client);
        public static implicit operator EntityRef(WorldEntity ent) => new(ent, null);
    }

    /// <summary>
    /// Immutable world settings fixed at construction. The constructor arguments are positional, so
    /// their order must match the properties.
    /// </summary>
    public sealed class WorldRules
    {
        public float Gravity { get; }
        public int WeaponDisable { get; }
        public int DuelWeaponDisable { get; }
        public int ForcePowerDisable { get; }
        public bool AdaptRespawn { get; }
        public int WeaponRespawn { get; }

        public WorldRules(float gravity, int weaponDisable, int duelWeaponDisable,
                          int forcePowerDisable, bool adaptRespawn, int weaponRespawn)
        {
            Gravity = gravity;
            WeaponDisable = weaponDisable;
            DuelWeaponDisable = duelWeaponDisable;
            ForcePowerDisable = forcePowerDisable;
            AdaptRespawn = adaptRespawn;
            WeaponRespawn = weaponRespawn;
        }
    }

}
