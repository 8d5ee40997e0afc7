/*
 * Loads the input action asset from Resources, makes a copy of it, and in the constructor looks up
 * the Player action map and each of its actions by name once. The actions are kept in readonly
 * fields, and the PlayerActions struct reads them through a reference back to the wrapper. Its
 * Enable and Disable act on the whole map at once. Every lookup throws when a name is absent, so
 * an asset that lacks any of these actions makes construction fail instead of leaving a null
 * action. Dispose destroys the copied asset.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Synotia.JediArena.Runtime
{
    /// <summary>
    /// The wrapper of the game's input actions, Assets/Resources/Input/AvatarActions.inputactions,
    /// in the shape the input action code generator gives it.
    /// </summary>
    public partial class AvatarActions : IDisposable
    {
        /// <summary>
        /// A Resources path: relative to a Resources folder and given without the file extension.
        /// </summary>
        private const string k_AssetPath = "Input/AvatarActions";

        /// <summary>
        /// Set once in the constructor and destroyed by Dispose; the map and action fields below
        /// all point into this asset.
        /// </summary>
        public InputActionAsset asset { get; }

        /// <summary>
        /// If Resources.Load finds no asset it returns null and the ToJson call throws, so the
        /// constructor fails before any action field is set.
        /// </summary>
        public AvatarActions()
        {
            // Each wrapper gets its own copy of the asset, so its overrides and enabled state are its own.
            asset = InputActionAsset.FromJson(Resources.Load<InputActionAsset>(k_AssetPath).ToJson());
            // Player
            m_Player = asset.FindActionMap("Player", throwIfNotFound: true);
            // Each string must name an action in the asset's Player map, or FindAction throws
            // because of throwIfNotFound.
            m_Player_Move = m_Player.FindAction("Move", throwIfNotFound: true);
            m_Player_Jump = m_Player.FindAction("Jump", throwIfNotFound: true);
            m_Player_Crouch = m_Player.FindAction("Crouch", throwIfNotFound: true);
            m_Player_Walk = m_Player.FindAction("Walk", throwIfNotFound: true);
            // Use, Attack and SecondAttack are separate actions, each with its own bindings in the
            // asset.
            m_Player_Use = m_Player.FindAction("Use", throwIfNotFound: true);
            m_Player_Attack = m_Player.FindAction("Attack", throwIfNotFound: true);
            m_Player_SecondAttack = m_Player.FindAction("SecondAttack", throwIfNotFound: true);
            // Weapon cycling uses two separate actions, next and previous, instead of one axis.
            m_Player_NextWeapon = m_Player.FindAction("NextWeapon", throwIfNotFound: true);
            m_Player_PreviousWeapon = m_Player.FindAction("PreviousWeapon", throwIfNotFound: true);
            // Ten direct weapon slots, each its own action, looked up as Weapon1 through Weapon10.
            m_Player_Weapon1 = m_Player.FindAction("Weapon1", throwIfNotFound: true);
            m_Player_Weapon2 = m_Player.FindAction("Weapon2", throwIfNotFound: true);
            m_Player_Weapon3 = m_Player.FindAction("Weapon3", throwIfNotFound: true);
            m_Player_Weapon4 = m_Player.FindAction("Weapon4", throwIfNotFound: true);
            m_Player_Weapon5 = m_Player.FindAction("Weapon5", throwIfNotFound: true);
            m_Player_Weapon6 = m_Player.FindAction("Weapon6", throwIfNotFound: true);
            m_Player_Weapon7 = m_Player.FindAction("Weapon7", throwIfNotFound: true);
            m_Player_Weapon8 = m_Player.FindAction("Weapon8", throwIfNotFound: true);
            m_Player_Weapon9 = m_Player.FindAction("Weapon9", throwIfNotFound: true);
            m_Player_Weapon10 = m_Player.FindAction("Weapon10", throwIfNotFound: true);
            // Saber, duel and taunt actions, looked up in the same way as the others.
            m_Player_SaberStance = m_Player.FindAction("SaberStance", throwIfNotFound: true);
            m_Player_ToggleSaber = m_Player.FindAction("ToggleSaber", throwIfNotFound: true);
            m_Player_EngageDuel = m_Player.FindAction("EngageDuel", throwIfNotFound: true);
            m_Player_Taunt = m_Player.FindAction("Taunt", throwIfNotFound: true);
            // Item actions, each with its own action instead of one shared action.
            m_Player_UseBacta = m_Player.FindAction("UseBacta", throwIfNotFound: true);
            m_Player_UseSentry = m_Player.FindAction("UseSentry", throwIfNotFound: true);
            m_Player_UseSeeker = m_Player.FindAction("UseSeeker", throwIfNotFound: true);
            m_Player_UseShield = m_Player.FindAction("UseShield", throwIfNotFound: true);
            // The order of these lookups only has to assign each name to its matching field; it
            // does not have to follow the order of the actions in the asset.
            m_Player_UseForce = m_Player.FindAction("UseForce", throwIfNotFound: true);
            m_Player_ForceNext = m_Player.FindAction("ForceNext", throwIfNotFound: true);
            m_Player_ForcePrevious = m_Player.FindAction("ForcePrevious", throwIfNotFound: true);
            m_Player_ForcePush = m_Player.FindAction("ForcePush", throwIfNotFound: true);
            m_Player_ForcePull = m_Player.FindAction("ForcePull", throwIfNotFound: true);
            m_Player_ForceSpeed = m_Player.FindAction("ForceSpeed", throwIfNotFound: true);
            m_Player_ForceSeeing = m_Player.FindAction("ForceSeeing", throwIfNotFound: true);
            m_Player_ForceHeal = m_Player.FindAction("ForceHeal", throwIfNotFound: true);
            m_Player_ForceMindTrick = m_Player.FindAction("ForceMindTrick", throwIfNotFound: true);
            m_Player_ForceProtect = m_Player.FindAction("ForceProtect", throwIfNotFound: true);
            m_Player_ForceAbsorb = m_Player.FindAction("ForceAbsorb", throwIfNotFound: true);
            m_Player_ForceTeamHeal = m_Player.FindAction("ForceTeamHeal", throwIfNotFound: true);
            m_Player_ForceGrip = m_Player.FindAction("ForceGrip", throwIfNotFound: true);
            m_Player_ForceLightning = m_Player.FindAction("ForceLightning", throwIfNotFound: true);
            m_Player_ForceDrain = m_Player.FindAction("ForceDrain", throwIfNotFound: true);
            m_Player_ForceRage = m_Player.FindAction("ForceRage", throwIfNotFound: true);
            m_Player_ForceTeamEnergize = m_Player.FindAction("ForceTeamEnergize", throwIfNotFound: true);
            // The menu and scoreboard actions belong to the same Player map, so
            // PlayerActions.Disable disables them too.
            m_Player_TogglePauseMenu = m_Player.FindAction("TogglePauseMenu", throwIfNotFound: true);
            m_Player_ShowScoreboard = m_Player.FindAction("ShowScoreboard", throwIfNotFound: true);
        }

        public void Dispose()
        {
            // Destroys only the copy made in the constructor and leaves the asset in Resources as
            // it is. UnityEngine.Object.Destroy takes effect at the end of the frame, and the
            // readonly action fields keep their references after that.
            UnityEngine.Object.Destroy(asset);
        }

        // Player
        private readonly InputActionMap m_Player;
        /// <summary>
        /// One readonly field per action, each set once in the constructor; a new action needs a
        /// field here, a lookup in the constructor and a property in PlayerActions.
        /// </summary>
        private readonly InputAction m_Player_Move;
        private readonly InputAction m_Player_Jump;
        private readonly InputAction m_Player_Crouch;
        private readonly InputAction m_Player_Walk;
        private readonly InputAction m_Player_Use;
        private readonly InputAction m_Player_Attack;
        private readonly InputAction m_Player_SecondAttack;
        private readonly InputAction m_Player_NextWeapon;
        private readonly InputAction m_Player_PreviousWeapon;
        /// <summary>
        /// Slot fields in the same order as their lookups, Weapon1 to Weapon10.
        /// </summary>
        private readonly InputAction m_Player_Weapon1;
        private readonly InputAction m_Player_Weapon2;
        private readonly InputAction m_Player_Weapon3;
        private readonly InputAction m_Player_Weapon4;
        private readonly InputAction m_Player_Weapon5;
        private readonly InputAction m_Player_Weapon6;
        private readonly InputAction m_Player_Weapon7;
        private readonly InputAction m_Player_Weapon8;
        private readonly InputAction m_Player_Weapon9;
        private readonly InputAction m_Player_Weapon10;
        private readonly InputAction m_Player_SaberStance;
        private readonly InputAction m_Player_ToggleSaber;
        private readonly InputAction m_Player_EngageDuel;
        private readonly InputAction m_Player_Taunt;
        private readonly InputAction m_Player_UseBacta;
        private readonly InputAction m_Player_UseSentry;
        private readonly InputAction m_Player_UseSeeker;
        private readonly InputAction m_Player_UseShield;
        /// <summary>
        /// Force action fields, each paired with a lookup of the same name in the constructor.
        /// </summary>
        private readonly InputAction m_Player_UseForce;
        private readonly InputAction m_Player_ForceNext;
        private readonly InputAction m_Player_ForcePrevious;
        private readonly InputAction m_Player_ForcePush;
        private readonly InputAction m_Player_ForcePull;
        private readonly InputAction m_Player_ForceSpeed;
        private readonly InputAction m_Player_ForceSeeing;
        private readonly InputAction m_Player_ForceHeal;
        private readonly InputAction m_Player_ForceMindTrick;
        private readonly InputAction m_Player_ForceProtect;
        private readonly InputAction m_Player_ForceAbsorb;
        private readonly InputAction m_Player_ForceTeamHeal;
        private readonly InputAction m_Player_ForceGrip;
        private readonly InputAction m_Player_ForceLightning;
        private readonly InputAction m_Player_ForceDrain;
        private readonly InputAction m_Player_ForceRage;
        private readonly InputAction m_Player_ForceTeamEnergize;
        private readonly InputAction m_Player_TogglePauseMenu;
        private readonly InputAction m_Player_ShowScoreboard;

        /// <summary>
        /// A struct holding only a reference to the wrapper, so every copy reads the same actions
        /// and creating one allocates nothing on the heap.
        /// </summary>
        public struct PlayerActions
        {
            private AvatarActions m_Wrapper;
            /// <summary>
            /// The wrapper is not checked; a default PlayerActions holds a null reference and
            /// throws on any member.
            /// </summary>
            public PlayerActions(AvatarActions wrapper) { m_Wrapper = wrapper; }
            /// <summary>
            /// The @ prefix is the C# verbatim identifier marker; it does not change the name, so
            /// this property is reached as Player.Move.
            /// </summary>
            public InputAction @Move => m_Wrapper.m_Player_Move;
            public InputAction @Jump => m_Wrapper.m_Player_Jump;
            public InputAction @Crouch => m_Wrapper.m_Player_Crouch;
            public InputAction @Walk => m_Wrapper.m_Player_Walk;
            public InputAction @Use => m_Wrapper.m_Player_Use;
            public InputAction @Attack => m_Wrapper.m_Player_Attack;
            public InputAction @SecondAttack => m_Wrapper.m_Player_SecondAttack;
            public InputAction @NextWeapon => m_Wrapper.m_Player_NextWeapon;
            public InputAction @PreviousWeapon => m_Wrapper.m_Player_PreviousWeapon;
            public InputAction @Weapon1 => m_Wrapper.m_Player_Weapon1;
            public InputAction @Weapon2 => m_Wrapper.m_Player_Weapon2;
            public InputAction @Weapon3 => m_Wrapper.m_Player_Weapon3;
            public InputAction @Weapon4 => m_Wrapper.m_Player_Weapon4;
            public InputAction @Weapon5 => m_Wrapper.m_Player_Weapon5;
            public InputAction @Weapon6 => m_Wrapper.m_Player_Weapon6;
            public InputAction @Weapon7 => m_Wrapper.m_Player_Weapon7;
            public InputAction @Weapon8 => m_Wrapper.m_Player_Weapon8;
            public InputAction @Weapon9 => m_Wrapper.m_Player_Weapon9;
            public InputAction @Weapon10 => m_Wrapper.m_Player_Weapon10;
            /// <summary>
            /// Each property returns the wrapper's field directly, so changes made to the
            /// InputAction through it are visible through the wrapper as well.
            /// </summary>
            public InputAction @SaberStance => m_Wrapper.m_Player_SaberStance;
            public InputAction @ToggleSaber => m_Wrapper.m_Player_ToggleSaber;
            public InputAction @EngageDuel => m_Wrapper.m_Player_EngageDuel;
            public InputAction @Taunt => m_Wrapper.m_Player_Taunt;
            public InputAction @UseBacta => m_Wrapper.m_Player_UseBacta;
            public InputAction @UseSentry => m_Wrapper.m_Player_UseSentry;
            public InputAction @UseSeeker => m_Wrapper.m_Player_UseSeeker;
            public InputAction @UseShield => m_Wrapper.m_Player_UseShield;
            public InputAction @UseForce => m_Wrapper.m_Player_UseForce;
            public InputAction @ForceNext => m_Wrapper.m_Player_ForceNext;
            public InputAction @ForcePrevious => m_Wrapper.m_Player_ForcePrevious;
            public InputAction @ForcePush => m_Wrapper.m_Player_ForcePush;
            public InputAction @ForcePull => m_Wrapper.m_Player_ForcePull;
            public InputAction @ForceSpeed => m_Wrapper.m_Player_ForceSpeed;
            public InputAction @ForceSeeing => m_Wrapper.m_Player_ForceSeeing;
            public InputAction @ForceHeal => m_Wrapper.m_Player_ForceHeal;
            public InputAction @ForceMindTrick => m_Wrapper.m_Player_ForceMindTrick;
            public InputAction @ForceProtect => m_Wrapper.m_Player_ForceProtect;
            public InputAction @ForceAbsorb => m_Wrapper.m_Player_ForceAbsorb;
            public InputAction @ForceTeamHeal => m_Wrapper.m_Player_ForceTeamHeal;
            public InputAction @ForceGrip => m_Wrapper.m_Player_ForceGrip;
            public InputAction @ForceLightning => m_Wrapper.m_Player_ForceLightning;
            public InputAction @ForceDrain => m_Wrapper.m_Player_ForceDrain;
            public InputAction @ForceRage => m_Wrapper.m_Player_ForceRage;
            public InputAction @ForceTeamEnergize => m_Wrapper.m_Player_ForceTeamEnergize;
            public InputAction @TogglePauseMenu => m_Wrapper.m_Player_TogglePauseMenu;
            public InputAction @ShowScoreboard => m_Wrapper.m_Player_ShowScoreboard;
            /// <summary>
            /// Enables every action of the Player map at once; to enable a single action, call
            /// Enable on its InputAction.
            /// </summary>
            public void Enable() { m_Wrapper.m_Player.Enable(); }
            /// <summary>
            /// Disables the whole map, TogglePauseMenu and ShowScoreboard included.
            /// </summary>
            public void Disable() { m_Wrapper.m_Player.Disable(); }
        }

        /// <summary>
        /// A new struct on each access, which is cheap because it copies one reference; every one
        /// of them shares this wrapper's actions.
        /// </summary>
        public PlayerActions @Player => new PlayerActions(this);
    }
}
