/*
 * Mirrors the networked game state's body queue as scene objects, with one Body per queue slot
 * created on first use under a single root. Create builds the root and subscribes to the
 * queue-change and map-change events. Each change either places a body from the slot's snapshot
 * (model, yaw, death pose and the owner's saber hilt) or hides it. Update runs only while at least
 * one body is active, and lowers each body below its origin as it ages by the level clock.
 * Shutdown unsubscribes, disposes each created hilt and destroys the root.
 */
using Synotia.JediArena.Runtime.DataManagement;
using Synotia.JediArena.Runtime.Game.Characters.Networked;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.Game.Networked;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using UnityEngine;

namespace Synotia.JediArena.Runtime.Game.Characters.Client
{
    /// <summary>
    /// Dead-player bodies: sinking, the death-pose animation, and the corpse's
    /// saber hilt in hand.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class BodyQueuePresenter : MonoBehaviour
    {
        const string k_RootName = "BodyQueue";
        const string k_BodyNamePrefix = "Body";
        const string k_VisualRootName = "VisualRoot";
        /// <summary>
        /// Appended to the body object's name to name its hilt view, e.g. Body3.SaberHilt.
        /// </summary>
        const string k_HiltNameSuffix = ".SaberHilt";
        // Minimum duration of a non-looping death pose.
        const int k_SettleMs = 1000;

        /// <summary>
        /// Supplies the level time, the queue size and the per-slot snapshots. Shutdown clears it,
        /// so a repeat call skips unsubscribing.
        /// </summary>
        NetworkedGameState m_GameState;
        AnimationTable m_Animations;
        /// <summary>
        /// Holds one entry per queue slot, sized to BodyQueueSize. A slot stays null until it is
        /// first placed.
        /// </summary>
        Body[] m_Bodies;
        /// <summary>
        /// Counts the bodies with isActive set. The component is kept enabled only while this is
        /// above zero.
        /// </summary>
        int m_ActiveCount;

        /// <summary>
        /// Initialize leaves the component disabled, so Update does not run until the first body is
        /// placed.
        /// </summary>
        public static BodyQueuePresenter Create(NetworkedGameState gameState)
        {
            var rootObject = new GameObject(k_RootName);
            var presenter = rootObject.AddComponent<BodyQueuePresenter>();
            presenter.Initialize(gameState);
            return presenter;
        }

        // After 45 s a body sinks one inch, plus one inch per 100 ms, up to 16 inches.
        public static float SinkDepth(int ageMs)
        {
            // Integer division steps the depth every 100 ms. An age of 45000 gives (0/100)+1 = 1
            // inch (0.0254 m) and 45250 gives 3 inches. From 46500 on, the 1500 ms cap gives 15+1
            // = 16 inches, about 0.406 m.
            if (ageMs < 45000)
            {
                return 0f;
            }

            return ((Mathf.Min(ageMs - 45000, 1500) / 100) + 1) * 0.0254f;
        }

        public void Shutdown()
        {
            if (m_GameState != null)
            {
                m_GameState.OnBodyQueueChanged -= OnBodyQueueChanged;
                m_GameState.OnMapChangeStarting -= OnMapChangeStarting;
                m_GameState = null;
            }

            if (m_Bodies != null)
            {
                for (var i = 0; i < m_Bodies.Length; i++)
                {
                    // Slots that were never placed hold null and are skipped.
                    m_Bodies[i]?.hilt.Dispose();
                }
            }

            // Unity's overloaded null check reports a destroyed component as null, so this skips
            // Destroy when the object is already gone.
            if (this != null)
            {
                enabled = false;
                Destroy(gameObject);
            }
        }

        void Update()
        {
            // A body's age is the level time minus the timestamp taken from its snapshot.
            var levelTime = m_GameState.LevelTime;
            for (var i = 0; i < m_Bodies.Length; i++)
            {
                var body = m_Bodies[i];
                if (body == null || !body.isActive)
                {
                    continue;
                }

                var depth = SinkDepth(levelTime - body.timestamp);
                // The transform is written only when the stepped depth changes, which between 45 s
                // and 46.5 s of age is once per 100 ms.
                if (depth != body.depth)
                {
                    body.depth = depth;
                    body.root.position = body.origin + (Vector3.down * depth);
                }
            }
        }

        void Initialize(NetworkedGameState gameState)
        {
            m_GameState = gameState;
            m_Animations = ServiceLocator.Get<CharacterTables>().Animations;
            m_Bodies = new Body[gameState.BodyQueueSize];

            m_GameState.OnBodyQueueChanged += OnBodyQueueChanged;
            m_GameState.OnMapChangeStarting += OnMapChangeStarting;
            // Update reads m_Bodies and m_GameState every frame, and it stays off until Place
            // enables it.
            enabled = false;
        }

        void OnBodyQueueChanged(int index)
        {
            // Indices outside the slot array are ignored.
            if (index < 0 || index >= m_Bodies.Length)
            {
                return;
            }

            var snapshot = m_GameState.GetBody(index);
            if (snapshot.isActive)
            {
                Place(index, in snapshot);
            }
            else
            {
                Hide(index);
            }
        }

        void OnMapChangeStarting(MapDefinition map)
        {
            // Hiding every slot drives m_ActiveCount to zero, which disables Update.
            for (var i = 0; i < m_Bodies.Length; i++)
            {
                Hide(i);
            }
        }

        // The toggle bit flips on every (re)placement, so consecutive placements
        // differ in animation and do not suppress each other.
        void Place(int index, in BodyQueueSnapshot snapshot)
        {
            // Taking a ref into the array lets ??= store a newly created body in its slot.
            ref var body = ref m_Bodies[index];
            body ??= CreateBody(index);

            body.root.gameObject.SetActive(true);
            body.view.Load(snapshot.model.ToString());
            // A model that fails to load deactivates the body, which also drops it from the active
            // count if it was showing.
            if (!body.view.IsLoaded)
            {
                Deactivate(body);
                return;
            }

            body.origin = snapshot.origin;
            body.timestamp = snapshot.timestamp;
            // The depth is computed at once from the snapshot's age, so a body with an old
            // timestamp appears already sunk.
            body.depth = SinkDepth(m_GameState.LevelTime - snapshot.timestamp);
            body.root.SetPositionAndRotation(snapshot.origin + (Vector3.down * body.depth), Quaternion.identity);
            body.view.SetYaw(snapshot.yaw);

            ApplyDeathPose(body, snapshot.legsAnim);
            // The hilt is chosen before ApplyWeapon runs, so showing it in hand uses this owner's
            // hilt.
            body.hilt.SetHilt(FindSaberHilt(snapshot.ownerNum));
            ApplyWeapon(body, snapshot.weapon);

            // Re-placing a slot that is already active does not count it twice.
            if (!body.isActive)
            {
                body.isActive = true;
                m_ActiveCount++;
            }

            enabled = true;
        }

        void ApplyDeathPose(Body body, int legsAnim)
        {
            // The toggle bit is stripped before the range check. An index out of range leaves the
            // previous pose untouched.
            var anim = legsAnim & ~Jk2Constants.ANIM_TOGGLEBIT;
            if (anim < 0 || anim >= (int)Jk2Anim.MAX_ANIMATIONS)
            {
                return;
            }

            var data = m_Animations[anim];
            // Playback length is (frames − 1) × |frameLerp|, and non-looping poses last at least
            // k_SettleMs. For 20 frames at 50 this is 950, which is raised to 1000.
            var animDuration = Mathf.Max(data.numFrames - 1, 0) * Mathf.Abs(data.frameLerp);
            var duration = data.IsLooping ? animDuration : Mathf.Max(animDuration, k_SettleMs);

            body.isToggled = !body.isToggled;
            var time = body.isToggled ? anim | Jk2Constants.ANIM_TOGGLEBIT : anim;
            body.view.Advance(time, time, duration, 1f, 1f, lockFrame: 0);
        }

        static void ApplyWeapon(Body body, int weapon)
        {
            // Only the saber weapon shows the hilt, attached to the view's blade bone. Any other
            // weapon hides it.
            if (weapon == (int)Jk2Weapon.WP_SABER)
            {
                body.hilt.ShowInHand(body.view.BladeBone);
            }
            else
            {
                body.hilt.Hide();
            }
        }

        void Hide(int index)
        {
            var body = m_Bodies[index];
            if (body != null)
            {
                Deactivate(body);
            }
        }

        void Deactivate(Body body)
        {
            // The object is hidden even when the body was not counted as active, so a body whose
            // model failed to load is not left visible.
            body.root.gameObject.SetActive(false);
            if (!body.isActive)
            {
                return;
            }

            body.isActive = false;
            m_ActiveCount--;
            enabled = m_ActiveCount > 0;
        }

        static int FindSaberHilt(int ownerNum)
        {
            // Searches the spawned characters one by one for a matching entity number.
            var players = NetworkedPlayerCharacter.Spawned;
            for (var i = 0; i < players.Count; i++)
            {
                if (players[i].EntityNumber == ownerNum)
                {
                    return players[i].CharacterState.SaberHilt;
                }
            }

            // Owner gone (disconnect) — the dummy presents the default blade.
            return 0;
        }

        Body CreateBody(int index)
        {
            // Names follow the slot index, e.g. Body0.
            var rootObject = new GameObject($"{k_BodyNamePrefix}{index}");
            rootObject.transform.SetParent(transform, false);

            // The model view is added to the body root itself, beside an empty VisualRoot child.
            var visualRoot = new GameObject(k_VisualRootName);
            visualRoot.transform.SetParent(rootObject.transform, false);
            var view = rootObject.AddComponent<CharacterModelView>();

            return new Body
            {
                root = rootObject.transform,
                view = view,
                hilt = new SaberHiltView($"{rootObject.name}{k_HiltNameSuffix}"),
            };
        }

        /// <summary>
        /// Per-slot state. origin is the unsunk position from the snapshot, and timestamp is the
        /// level time that sinking is measured from. depth is the last applied sink, and isToggled
        /// is the toggle-bit state of the last death pose.
        /// </summary>
        sealed class Body
        {
            public Transform root;
            public CharacterModelView view;
            public SaberHiltView hilt;
            public Vector3 origin;
            public int timestamp;
            public float depth;
            public bool isActive;
            public bool isToggled;
        }
    }
}
