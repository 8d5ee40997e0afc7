/*
 * Draws a player's additive overlays and shield sphere from the per-frame snapshot handed to Tick.
 * Each of the four slot updaters checks its sources in priority order and shows the first match,
 * or hides the slot. Slot layers and the sphere object are created lazily on first use and reused
 * after that. StartTeamPower and StartShieldHit only record end times in milliseconds, which later
 * Tick calls compare with the frame's nowMs to show, fade and finally drop those effects. Dispose
 * destroys the layers and the sphere object; while the model is missing or hidden, Tick hides
 * everything instead.
 */
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Networked;
using Synotia.JediArena.Runtime.SoundManagement;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// The additive shell overlays and the shield sphere. A player has four overlay layers, and each
    /// source fights for the layer it belongs to:
    ///
    /// POWER        rage, the protect shield and the absorb shield.
    /// SIGHT        the Sight shell, on others while the viewer has Sight.
    /// DUEL         the duel glow, the duel bubble and the Jedi Master glow.
    /// TRANSIENT    team power pickups, electrify and the shield hit flicker.
    ///
    /// The sphere is a separate object parented to the character root.
    /// </summary>
    internal sealed class PlayerShellView
    {
        private const string k_ForceShellTexture = "powerups/forceshell";
        private const string k_SightShellTexture = "powerups/sightshell";
        private const string k_ShieldTexture = "gfx/misc/personalshield";
        private const string k_ElectricTexture = "gfx/misc/electric";
        private const string k_SightBubbleTexture = "gfx/misc/sightbubble";
        private const string k_TeamPowerTexture = "powerups/ysalimarishell";

        // Invulnerability, Ysalamiri, the force upgrades and the shield hit.
        private const string k_InvulnerableTexture = "powerups/invulnerabilityshell";
        private const string k_YsalamiriTexture = "powerups/ysalimarishell";
        private const string k_BoonTexture = "powerups/boonshell";
        private const string k_EnlightenedTexture = "powerups/enlightenmentshell";
        private const string k_EndarkenedTexture = "powerups/endarkenmentshell";
        private const string k_ShieldHitTexture = "halfShieldShell";

        private const string k_SphereName = "PresentationSphere";
        private const string k_EnergyCrackleSound = "sound/effects/energy_crackle";

        /// <summary>
        /// Bit tested in the snapshot's eFlags to pick the invulnerability sphere.
        /// </summary>
        private const int k_InvulnerableFlag = 0x04000000;

        /// <summary>
        /// Team power shell lifetime; alpha is remaining milliseconds over the divisor, so it
        /// starts near 0.49 and falls linearly to zero.
        /// </summary>
        private const int k_TeamPowerDurationMs = 1000;
        private const float k_TeamPowerAlphaDivisor = 2040f;
        /// <summary>
        /// A shield hit lasts the base time plus a per-damage time, up to the full-damage
        /// threshold; above that threshold it lasts the maximum time.
        /// </summary>
        private const int k_MaxShieldTimeMs = 2000;
        private const int k_ShieldBaseTimeMs = 500;
        private const int k_ShieldTimePerDamageMs = 15;
        private const int k_FullShieldDamage = 100;
        /// <summary>
        /// Divisor for the sphere's brightness from the remaining shield time; 2000 ms or more
        /// gives full brightness before jitter.
        /// </summary>
        private const float k_MinShieldTimeMs = 2000f;
        /// <summary>
        /// Electrify brightness ramps down over the last 500 ms.
        /// </summary>
        private const int k_ElectrifyFadeMs = 500;
        /// <summary>
        /// Per-frame chances; when a roll fails, the slot falls through to lower sources for that
        /// frame, which gives the flicker.
        /// </summary>
        private const float k_ElectrifyChance = 0.6f;
        private const float k_CrackleChance = 0.1f;
        private const int k_CrackleDebounceMs = 100;

        // How fast the duel glow fades with the distance between the two duellers.
        private const float k_DuelGlowDistanceDivisor = 4f;
        /// <summary>
        /// Distance cap for the duel glow; at this distance the glow colour reaches zero.
        /// </summary>
        private const float k_MaxDuelGlowDistanceUnits = 1020f;

        /// <summary>
        /// Sight level from which the Sight shell is drawn through walls.
        /// </summary>
        private const int k_SeeThroughWallsLevel = 2;

        // The sphere is a unit sphere mesh scaled to the radius.
        private const float k_SphereBaseRadiusUnits = 26f;
        private const float k_SphereHeightUnits = 9f;
        /// <summary>
        /// Sphere radius multipliers applied to the base radius.
        /// </summary>
        private const float k_SmallSphereScale = 1.4f;
        private const float k_LargeSphereScale = 2f;

        // One slot per overlay layer.
        private const int k_PowerSlot = 0;
        private const int k_SightSlot = 1;
        private const int k_DuelSlot = 2;
        private const int k_TransientSlot = 3;
        private const int k_SlotCount = 4;

        /// <summary>
        /// Indexed by slot number and passed to each layer when it is created.
        /// </summary>
        private static readonly string[] s_SlotNames = { "Power", "Sight", "Duel", "Transient" };

        private static readonly Color s_RageColor = new Color(1f, 0f, 0f, 1f);
        private static readonly Color s_ProtectColor = new Color(0f, 1f, 0f, 1f);
        private static readonly Color s_AbsorbColor = new Color(0f, 0f, 1f, 1f);
        private static readonly Color s_SightColor = new Color(1f, 1f, 0f, 1f);

        private static readonly Color s_SightRedTeamColor = new Color(250f / 255f, 50f / 255f, 50f / 255f, 1f);
        private static readonly Color s_SightBlueTeamColor = new Color(75f / 255f, 75f / 255f, 1f, 1f);
        private static readonly Color s_DuelBystanderColor = new Color(50f / 255f, 50f / 255f, 1f, 1f);
        private static readonly Color s_JediMasterColor = new Color(100f / 255f, 100f / 255f, 1f, 1f);

        /// <summary>
        /// Built-in sphere mesh, fetched once and shared by every player's sphere.
        /// </summary>
        private static Mesh s_SphereMesh;

        private readonly Transform m_Owner;
        private readonly SoundPlayer m_SoundPlayer;
        /// <summary>
        /// Entries stay null until their slot is first shown.
        /// </summary>
        private readonly ShellLayer[] m_Layers = new ShellLayer[k_SlotCount];
        /// <summary>
        /// Reused property block, so each sphere gets its own colour while sharing the material.
        /// </summary>
        private readonly MaterialPropertyBlock m_SphereBlock = new MaterialPropertyBlock();

        /// <summary>
        /// Created on the first ShowSphere that has a material, then only enabled or disabled.
        /// </summary>
        private MeshRenderer m_Sphere;

        /// <summary>
        /// End times in the same millisecond clock as the frame's nowMs; zero means no effect.
        /// </summary>
        private TeamPowerEffect m_TeamPowerType;
        private int m_TeamPowerEndTime;
        private int m_ShieldEndTime;
        /// <summary>
        /// Time of the last crackle sound, for the debounce.
        /// </summary>
        private int m_LastCrackleTime;

        public PlayerShellView(Transform owner, SoundPlayer soundPlayer)
        {
            m_Owner = owner;
            m_SoundPlayer = soundPlayer;
        }

        public void StartTeamPower(TeamPowerEffect effect, int nowMs)
        {
            m_TeamPowerType = effect;
            // A new pickup replaces the previous type and restarts the full duration.
            m_TeamPowerEndTime = nowMs + k_TeamPowerDurationMs;
        }

        // Bigger hits keep the shield on the player for longer, up to a fixed ceiling.
        public void StartShieldHit(int absorbed, int nowMs)
        {
            // Example: 40 absorbed gives now + 500 + 600 = 1100 ms; 100 gives 2000 ms; anything
            // above 100 gives the 2000 ms ceiling.
            int endTime = absorbed > k_FullShieldDamage
                ? nowMs + k_MaxShieldTimeMs
                : nowMs + k_ShieldBaseTimeMs + (absorbed * k_ShieldTimePerDamageMs);

            // Keeps the later end time, so a small hit cannot cut short the flicker of a bigger
            // one.
            m_ShieldEndTime = Mathf.Max(m_ShieldEndTime, endTime);
        }

        public void Tick(in PlayerViewFrame frame)
        {
            // Overlays and the sphere are hidden along with the model, so a mind-tricked player is
            // not shown by his shell.
            if (frame.model == null || frame.isHidden)
            {
                HideAll();
                return;
            }

            UpdatePowerShell(frame);
            UpdateSightShell(frame);
            UpdateDuelShell(frame);
            UpdateTransientShell(frame);
            UpdateSphere(frame);
        }

        public void Dispose()
        {
            for (int i = 0; i < k_SlotCount; i++)
            {
                // Layers are nulled, so a later Show would create fresh ones.
                m_Layers[i]?.Dispose();
                m_Layers[i] = null;
            }

            if (m_Sphere != null)
            {
                Object.Destroy(m_Sphere.gameObject);
                m_Sphere = null;
            }
        }

        // Rage wins over absorb, absorb over protect. Rage is only drawn when the character is seen
        // from outside.
        private void UpdatePowerShell(in PlayerViewFrame frame)
        {
            if (frame.HasActivePower(ForcePower.FP_RAGE) && frame.isSeenFromOutside)
            {
                Show(k_PowerSlot, frame, k_ElectricTexture, ShellBlend.Additive, s_RageColor);
                return;
            }

            if (frame.HasActivePower(ForcePower.FP_ABSORB))
            {
                Show(k_PowerSlot, frame, k_ShieldTexture, ShellBlend.Additive, s_AbsorbColor);
                return;
            }

            if (frame.HasActivePower(ForcePower.FP_PROTECT))
            {
                Show(k_PowerSlot, frame, k_ShieldTexture, ShellBlend.Additive, s_ProtectColor);
                return;
            }

            Hide(k_PowerSlot);
        }

        private void UpdateSightShell(in PlayerViewFrame frame)
        {
            // Never on your own character, and only while the viewer's own Sight is active.
            if (frame.isLocal || !LocalViewer.HasActivePower(ForcePower.FP_SEE))
            {
                Hide(k_SightSlot);
                return;
            }

            Color color = s_SightColor;
            // Team colours apply only to game types ordered at or after team mode; other players
            // keep the yellow colour.
            if (frame.gametype >= Jk2Gametype.GT_TEAM && frame.team == Jk2Team.TEAM_RED)
            {
                color = s_SightRedTeamColor;
            }
            else if (frame.gametype >= Jk2Gametype.GT_TEAM && frame.team == Jk2Team.TEAM_BLUE)
            {
                color = s_SightBlueTeamColor;
            }

            bool seeThroughWalls = LocalViewer.State.fd.forcePowerLevel[(int)ForcePower.FP_SEE] >= k_SeeThroughWallsLevel;
            ShellBlend blend = seeThroughWalls ? ShellBlend.AdditiveThroughWalls : ShellBlend.Additive;

            Show(k_SightSlot, frame, k_SightShellTexture, blend, color);
        }

        // The duel glow on the two duellers wins over the duel bubble, which wins over the Jedi Master
        // glow. Only the Jedi Master glow is drawn through walls.
        private void UpdateDuelShell(in PlayerViewFrame frame)
        {
            PlayerState localPlayer = LocalViewer.State;
            bool isInDuel = localPlayer != null && localPlayer.duelInProgress;

            // Glows on the local player and on the local player's duel opponent, only while the
            // local player is duelling.
            if (isInDuel && (frame.isLocal || (!frame.isLocal && frame.entityNumber == localPlayer.duelIndex)))
            {
                // When the opponent's character is not found, the full distance is used, which
                // gives a zero colour.
                float distanceUnits = k_MaxDuelGlowDistanceUnits;
                if (PlayerPresentation.TryGetOrigin(localPlayer.duelIndex, out Vector3 opponentOrigin))
                {
                    distanceUnits = Jk2Units.ToQuakeUnits((opponentOrigin - localPlayer.origin).magnitude);
                }
                // Clamping keeps the colour within 0 to 1; the lower bound of one unit gives a
                // value just under full.
                distanceUnits = Mathf.Clamp(distanceUnits, 1f, k_MaxDuelGlowDistanceUnits);

                // Example: 400 units gives (255 - 100) / 255, about 0.61; 1020 units gives 0.
                float c = (255f - (distanceUnits / k_DuelGlowDistanceDivisor)) / 255f;
                Show(k_DuelSlot, frame, k_ForceShellTexture, ShellBlend.Additive, new Color(c, c, c, 1f));
                return;
            }

            // A viewer who is not duelling sees the bubble on other duelling players.
            if (!isInDuel && frame.state.IsDueling && !frame.state.IsDead && !frame.isLocal)
            {
                Show(k_DuelSlot, frame, k_SightBubbleTexture, ShellBlend.Additive, s_DuelBystanderColor);
                return;
            }

            // The Jedi Master is marked on every viewer's screen but their own.
            if (frame.state.IsJediMaster && !frame.isLocal)
            {
                Show(k_DuelSlot, frame, k_ForceShellTexture, ShellBlend.AdditiveThroughWalls, s_JediMasterColor);
                return;
            }

            Hide(k_DuelSlot);
        }

        // Team power pickups, electrify and the shield hit flicker all fight for the one transient layer.
        private void UpdateTransientShell(in PlayerViewFrame frame)
        {
            if (m_TeamPowerEndTime > frame.nowMs)
            {
                // Regenerate is blue, heal is green and any other effect is red.
                Color color = m_TeamPowerType switch
                {
                    TeamPowerEffect.Regenerate => Color.blue,
                    TeamPowerEffect.Heal => Color.green,
                    _ => Color.red,
                };
                // Example: 600 ms left gives alpha 600 / 2040, about 0.29.
                color.a = (m_TeamPowerEndTime - frame.nowMs) / k_TeamPowerAlphaDivisor;
                Show(k_TransientSlot, frame, k_TeamPowerTexture, ShellBlend.Additive, color);
                return;
            }

            // Electrify is a server time in the snapshot; the glow fades over its last moments.
            int remainingMs = frame.state.electrifyTime - LocalViewer.ServerTimeMs;
            if (remainingMs > 0 && Random.value < k_ElectrifyChance)
            {
                // Example: 250 ms left gives 0.5; 500 ms or more gives full brightness.
                float c = Mathf.Clamp01((float)remainingMs / k_ElectrifyFadeMs);
                Show(k_TransientSlot, frame, k_ElectricTexture, ShellBlend.Additive, new Color(c, c, c, 1f));
                Crackle(frame);
                return;
            }

            if (frame.state.HasPowerup(Powerup.PW_SHIELDHIT))
            {
                // Integer Random.Range excludes the upper bound, so the brightness is 1 to 255
                // over 255 and changes each frame.
                float c = Random.Range(1, 256) / 255f;
                Show(k_TransientSlot, frame, k_ShieldTexture, ShellBlend.Additive, new Color(c, c, c, 1f));
                return;
            }

            Hide(k_TransientSlot);
        }

        // The energy crackle sounds occasionally, at most once per debounce interval.
        private void Crackle(in PlayerViewFrame frame)
        {
            // m_LastCrackleTime starts at zero, so the first crackle is only limited by the random
            // roll.
            if (Random.value < k_CrackleChance && frame.nowMs - m_LastCrackleTime >= k_CrackleDebounceMs)
            {
                m_LastCrackleTime = frame.nowMs;
                m_SoundPlayer.PlayOnEntity(
                    k_EnergyCrackleSound,
                    frame.origin,
                    frame.entityNumber,
                    SoundChannel.Auto,
                    SoundCategory.General);
            }
        }

        // A shield hit shows a flickering sphere that grows back to the small radius as it fades.
        private void UpdateSphere(in PlayerViewFrame frame)
        {
            RemotePlayerState state = frame.state;

            // Death hides the sphere before any other check, so even an active shield hit is not
            // shown.
            if (state.IsDead)
            {
                HideSphere();
                return;
            }

            // A recent shield hit takes priority over every status sphere.
            if (m_ShieldEndTime > frame.nowMs)
            {
                // Example: 1100 ms left gives 0.55 plus up to 0.0625 of jitter, and the radius
                // below is 1.4 - 0.55 * 0.4 = 1.18.
                float c = Mathf.Clamp01(((float)(m_ShieldEndTime - frame.nowMs) / k_MinShieldTimeMs) + Random.value / 16f);
                // Full brightness gives scale 1.0, and the sphere grows to 1.4 as c falls to zero.
                float radius = k_SmallSphereScale - (c * (k_SmallSphereScale - 1f));
                ShowSphere(k_ShieldHitTexture, radius, new Color(c, c, c, 1f));
                return;
            }

            // Checked in this order: invulnerability, Ysalamiri, boon, dark and then light
            // enlightenment; only the first match is shown.
            if ((state.eFlags & k_InvulnerableFlag) != 0)
            {
                ShowSphere(k_InvulnerableTexture, k_SmallSphereScale, Color.white);
                return;
            }

            if (state.HasPowerup(Powerup.PW_YSALAMIRI))
            {
                ShowSphere(k_YsalamiriTexture, k_SmallSphereScale, Color.white);
                return;
            }

            if (state.HasPowerup(Powerup.PW_FORCE_BOON))
            {
                ShowSphere(k_BoonTexture, k_LargeSphereScale, Color.white);
                return;
            }

            if (state.HasPowerup(Powerup.PW_FORCE_ENLIGHTENED_DARK))
            {
                ShowSphere(k_EndarkenedTexture, k_LargeSphereScale, Color.white);
                return;
            }

            if (state.HasPowerup(Powerup.PW_FORCE_ENLIGHTENED_LIGHT))
            {
                ShowSphere(k_EnlightenedTexture, k_LargeSphereScale, Color.white);
                return;
            }

            HideSphere();
        }

        private void Show(int slot, in PlayerViewFrame frame, string texture, ShellBlend blend, Color color)
        {
            if (m_Layers[slot] == null)
            {
                m_Layers[slot] = new ShellLayer(s_SlotNames[slot]);
            }

            // The material comes from the texture and blend on every call, so a slot can switch
            // textures from frame to frame.
            m_Layers[slot].Show(frame.model, ShellMaterials.Get(texture, blend), color, Vector3.zero);
        }

        private void Hide(int slot)
        {
            m_Layers[slot]?.Hide();
        }

        private void HideAll()
        {
            for (int i = 0; i < k_SlotCount; i++)
            {
                m_Layers[i]?.Hide();
            }
            HideSphere();
        }

        private void ShowSphere(string texture, float scale, Color color)
        {
            Material material = ShellMaterials.Get(texture, ShellBlend.Additive);
            // A missing material leaves the sphere as it is, and no sphere object is created.
            if (material == null)
            {
                return;
            }

            if (m_Sphere == null)
            {
                CreateSphere();
            }

            // The unit mesh is scaled by the diameter; example: scale 1.4 gives a radius of 36.4
            // units, converted to metres and doubled.
            float diameter = Jk2Units.ToMeters(k_SphereBaseRadiusUnits * scale) * 2f;
            m_Sphere.transform.localScale = new Vector3(diameter, diameter, diameter);
            m_Sphere.sharedMaterial = material;
            m_SphereBlock.SetColor(ShellMaterials.s_BaseColorId, color);
            m_Sphere.SetPropertyBlock(m_SphereBlock);
            m_Sphere.enabled = true;
        }

        private void HideSphere()
        {
            if (m_Sphere != null)
            {
                m_Sphere.enabled = false;
            }
        }

        private void CreateSphere()
        {
            if (s_SphereMesh == null)
            {
                // The primitive's own mesh, shared with every player's sphere.
                GameObject proto = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                s_SphereMesh = proto.GetComponent<MeshFilter>().sharedMesh;
                Object.Destroy(proto);
            }

            GameObject sphere = new GameObject(k_SphereName);
            // Local placement under the character root, so the sphere follows the player, raised
            // by the height constant.
            sphere.transform.SetParent(m_Owner, worldPositionStays: false);
            sphere.transform.localPosition = new Vector3(0f, Jk2Units.ToMeters(k_SphereHeightUnits), 0f);

            sphere.AddComponent<MeshFilter>().sharedMesh = s_SphereMesh;

            m_Sphere = sphere.AddComponent<MeshRenderer>();
            // Shadows are off on the sphere.
            m_Sphere.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m_Sphere.receiveShadows = false;
        }
    }
}
