/*
 * Builds the owner's camera rig the way the player character does and drives it through Device key
 * and mouse input, advancing the game with Game.Frames. A player transform holds a yaw transform
 * with a pitch child, a view target, and a "Cameras" object carrying a CameraSwitcher and an
 * AimCameraController. The switcher follows the view target, and the aim controller turns the look
 * transforms. The tests check the first and third person toggle, forced third person, mouse
 * sensitivity, invert and pitch limits, and the third-person offset, field of view, shoulder swap
 * and wall stop.
 */
using System.Collections.Generic;
using Synotia.JediArena.Runtime.ApplicationLifecycle;
using Synotia.JediArena.Runtime.Game.Camera;
using Synotia.JediArena.Runtime.Game.Characters.Shared;
using Synotia.JediArena.Runtime.SettingsManagement;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Runtime.Tests
{
    public class CameraTests
    {
        /// <summary>
        /// The owner's view rig as ClientPlayerCharacter joins it: the look transforms, the view
        /// target, the cameras' object, and the settings applied as it applies them.
        /// </summary>
        sealed class Rig
        {
            /// <summary>
            /// LookPitch is a child of LookYaw, so turning the yaw also carries the pitch; Yaw
            /// reads LookYaw's world angle and Pitch reads LookPitch's local one.
            /// </summary>
            public Transform LookYaw, LookPitch, ViewTarget;
            public CameraSwitcher Switcher;
            public AimCameraController Aim;
            /// <summary>
            /// Records every value passed to OnCameraModeChanged in order, so a test can check
            /// which switches raised the event.
            /// </summary>
            public readonly List<bool> ModeChanges = new List<bool>();

            public Rig()
            {
                // Must come first: ClientSettings is fetched from the ServiceLocator further down,
                // and Game.Start fills it.
                Game.Start();
                Transform player = new GameObject("Player").transform;
                LookYaw = Child("LookInput", player);
                LookPitch = Child("LookInputPitch", LookYaw);
                ViewTarget = Child("ViewTarget", player);
                GameObject cameras = new GameObject("Cameras");
                cameras.transform.SetParent(player, false);
                Switcher = cameras.AddComponent<CameraSwitcher>();
                Aim = cameras.AddComponent<AimCameraController>();
                Aim.SetTargets(LookYaw, LookPitch);
                Switcher.SetAimCamFollowTarget(ViewTarget);
                Switcher.SetFirstPersonFollowTarget(ViewTarget);
                Switcher.OnCameraModeChanged += ModeChanges.Add;
                ClientSettings settings = ServiceLocator.Get<ClientSettings>();
                settings.ApplyBindingOverrides(Switcher.InputAsset);
                settings.ApplyBindingOverrides(Aim.InputAsset);
                Aim.SetMouseLook(settings.MouseSensitivity, settings.InvertPitch);
                Switcher.SetFieldOfView(settings.FieldOfView);
                GameSettings game = settings.Game;
                // The game settings hold range and height in Jk2 units; the third-person test
                // shows 100 units converting to 2.54 m and 20 units to 0.508 m.
                Switcher.SetThirdPersonOffset(Jk2Units.ToMeters(game.thirdPersonRange), Jk2Units.ToMeters(game.thirdPersonVertOffset));
            }

            /// <summary>
            /// worldPositionStays is false, so the child sits at its parent's origin with no local
            /// rotation.
            /// </summary>
            static Transform Child(string name, Transform parent)
            {
                Transform child = new GameObject(name).transform;
                child.SetParent(parent, false);
                return child;
            }

            /// <summary>The view angles as BuildCommand reads them.</summary>
            public float Yaw => LookYaw.eulerAngles.y;
            /// <summary>
            /// DeltaAngle maps the 0 to 360 local angle into -180 to 180, so a local x of 350 reads
            /// as -10, which is looking up.
            /// </summary>
            public float Pitch => Mathf.DeltaAngle(0f, LookPitch.localEulerAngles.x);

            /// <summary>
            /// The transform the tests compare against the view target.
            /// </summary>
            public Transform Output => Switcher.OutputCamera.transform;
        }

        /// <summary>
        /// Presses the key, then runs two frames before the caller checks the result.
        /// </summary>
        static void Key(string key)
        {
            Device.Key(key, null);
            Game.Frames(2);
        }

        /// <summary>
        /// Passes when the two points are less than a millimetre apart.
        /// </summary>
        static void AssertNear(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, was {actual}");

        [Fact]
        public void SwitchCameraTogglesFirstPersonUnlessFollowingForcesThirdPerson()
        {
            var rig = new Rig();
            rig.ViewTarget.SetPositionAndRotation(new Vector3(1f, 2f, 3f), Quaternion.Euler(0f, 90f, 0f));
            Game.Frames(1);
            // A fresh rig starts in third person, away from the view target.
            Assert.False(rig.Switcher.IsFirstPerson);
            Assert.NotEqual(rig.ViewTarget.position, rig.Output.position);

            Key("v");
            Assert.True(rig.Switcher.IsFirstPerson);
            // In first person the output camera takes both the view target's position and its
            // facing.
            AssertNear(rig.ViewTarget.position, rig.Output.position);
            AssertNear(rig.ViewTarget.forward, rig.Output.forward);

            // Forcing third person reports not first person but keeps the player's choice, so the
            // key press while forced changes nothing and lifting the force brings first person
            // back.
            rig.Switcher.SetForcedThirdPerson(true);
            Assert.False(rig.Switcher.IsFirstPerson);
            Key("v");
            Assert.False(rig.Switcher.IsFirstPerson);
            rig.Switcher.SetForcedThirdPerson(false);
            Assert.True(rig.Switcher.IsFirstPerson);
            // Three events: the key press, the force and the release; the key press made while
            // forced raised none.
            Assert.Equal(new[] { true, false, true }, rig.ModeChanges);

            // While the menu is open the switcher is disabled: the key does nothing.
            rig.Switcher.enabled = false;
            // The key still goes through Device, but the disabled switcher does not react.
            Key("v");
            Assert.True(rig.Switcher.IsFirstPerson);
        }

        [Fact]
        public void MouseLookTurnsTheLookTransformsBySensitivityAndInvert()
        {
            var rig = new Rig();
            rig.Aim.SetMouseLook(2f, false);
            Device.Look(100f, 50f);
            // At sensitivity 2, 100 px gives 100 × 0.1 × 2 = 20 degrees of yaw, and 50 px gives 10
            // degrees, applied as negative pitch.
            Game.Frames(2);
            // 0.1 degree per pixel at sensitivity 1; moving the mouse up looks up (negative pitch).
            Assert.Equal(20f, rig.Yaw, 3);
            Assert.Equal(-10f, rig.Pitch, 3);

            rig.Aim.SetMouseLook(1f, true);
            Device.Look(-300f, 50f);
            Game.Frames(2);
            // At sensitivity 1 the yaw moves by -300 × 0.1 = -30, so 20 - 30 = -10, which
            // eulerAngles reports as 350; inverted, the same 50 px now adds +5, so the pitch goes
            // from -10 to -5.
            Assert.Equal(350f, rig.Yaw, 3);
            Assert.Equal(-5f, rig.Pitch, 3);

            // The pitch stops short of straight down.
            Device.Look(0f, 5000f);
            Game.Frames(2);
            // 5000 px would be 500 degrees, but the pitch is held at 89.
            Assert.Equal(89f, rig.Pitch, 3);

            // Disabled, as with the menu open, the mouse turns nothing.
            rig.Aim.enabled = false;
            Device.Look(100f, 0f);
            Game.Frames(2);
            // The yaw is unchanged from 350 while the aim controller is disabled.
            Assert.Equal(350f, rig.Yaw, 3);
        }

        [Fact]
        public void TheThirdPersonCameraSitsAtTheSettingsRangeAndHeightAndStopsAtWalls()
        {
            var rig = new Rig();
            ClientSettings settings = ServiceLocator.Get<ClientSettings>();
            GameSettings game = settings.Game;
            game.thirdPersonRange = 100;
            game.thirdPersonVertOffset = 20;
            // The values are saved through SetGame and read back, then applied in the same way the
            // Rig constructor applies them.
            settings.SetGame(game);
            game = settings.Game;
            rig.Switcher.SetThirdPersonOffset(Jk2Units.ToMeters(game.thirdPersonRange), Jk2Units.ToMeters(game.thirdPersonVertOffset));
            // The view target keeps its identity rotation, so "back" is -z and "right" is +x.
            rig.ViewTarget.position = new Vector3(0f, 1.5f, 0f);
            Game.Frames(1);
            // 100 units back (2.54 m), 20 units up (0.508 m), 0.3 m to the right shoulder.
            AssertNear(new Vector3(0.3f, 1.5f + 0.508f, -2.54f), rig.Output.position);
            Assert.Equal(rig.ViewTarget.rotation, rig.Output.rotation);
            // A field of view of 0 keeps the camera's own.
            Assert.Equal(60f, rig.Switcher.OutputCamera.fieldOfView);
            rig.Switcher.SetFieldOfView(90);
            Game.Frames(1);
            // The new field of view shows only after a frame has run.
            Assert.Equal(90f, rig.Switcher.OutputCamera.fieldOfView);

            Key("q");
            // The q key moves the camera to the other shoulder, so the sideways offset flips sign.
            AssertNear(new Vector3(-0.3f, 1.5f + 0.508f, -2.54f), rig.Output.position);

            // A wall 1 m behind: the camera stops in front of it.
            GameObject wall = new GameObject("Wall");
            // The box is 1 m deep and centred at z -1.5, so its near face is at z -1; the camera
            // should stop between that face and the view target.
            wall.transform.position = new Vector3(0f, 1.5f, -1.5f);
            wall.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 1f);
            Game.Frames(1);
            Assert.InRange(rig.Output.position.z, -1f, -0.5f);
        }
    }
}
