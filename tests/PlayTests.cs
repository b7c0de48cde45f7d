/*
 * Drives the example level with keys, mouse and wheel through script lines, and checks what the
 * faked headset and controllers report and what the hands hold. Pad 0 is the left controller and
 * Pad 1 the right, and Holds gives the name of what that hand has attached, or null when it is
 * empty. One mouse unit turns the view six degrees (mouse 5 gives yaw 30 at start-up), so mouse 15
 * faces plus x and mouse 30 faces minus z.
 */
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Input;
using UnityEngine;
using Xunit;

namespace TrueDesktopMod.Tests
{
    public class PlayTests : Play
    {
        ControllerActionMap Pad(int i) => (ControllerActionMap)(i == 0 ? Host.Xr.LeftController : Host.Xr.RightController);
        string Holds(int i) => Host.Level.Hands[i].m_CurrentAttachedGO?.name;
        static Rigidbody Body(string name) => GameObject.All.First(g => g.name == name).GetComponent<Rigidbody>();
        Gun Handgun => Body("Handgun").GetComponent<Gun>();
        Vector3 Rig => Host.Level.Rig.transform.position;

        [Fact]
        public void KeysAndMouseDriveTheHeadsetSticksAndButtons()
        {
            Start();
            Run("mouse 15 0", "hold W", "frames 20");
            Assert.Equal(new Vector2(0f, 1f), Pad(0).Joystick2DAxis);
            Assert.True(Rig.x > 0.9f && Mathf.Abs(Rig.z) < 0.01f);   // yaw 90 walks toward +x
            Run("hold LeftShift", "frames 10");
            // Shift pushes the stick past full, above 1.5 on y, and clicks it.
            Assert.True(Pad(0).Joystick2DAxis.y > 1.5f && Pad(0).Joystick2DClick);
            Run("release W", "release LeftShift", "hold Space", "frames 1");
            Assert.True(Pad(1).AButton && Pad(1).AButtonDown);
            Run("release Space", "hold LeftControl", "frames 1");
            Assert.True(Pad(1).AButtonUp);
            Assert.Equal(new Vector2(0f, -1f), Pad(1).Joystick2DAxis);
            // One tap of F keeps the left A button down for a few frames: down on the first, still
            // held two frames later, up on the next.
            Run("release LeftControl", "hold F", "frames 1", "release F");
            Assert.True(Pad(0).AButtonDown);
            Run("frames 2");
            Assert.True(Pad(0).AButton);
            Run("frames 1");
            Assert.True(Pad(0).AButtonUp);
        }

        [Fact]
        public void PitchStopsAt87AndDiagonalsAreNotFaster()
        {
            Start();
            // Pitch is read back as minus the x angle, so looking up is positive. W and A together
            // give a stick of length 1, not 1.41.
            Run("mouse 0 100", "hold W", "hold A", "frames 1");
            Assert.Equal(87f, Mathf.DeltaAngle(0f, -((HmdActionMap)Host.Xr.HMD)._rotation.eulerAngles.x), 2);
            Assert.Equal(1f, Pad(0).Joystick2DAxis.magnitude, 3);
        }

        [Fact]
        public void ScrollStepsTheReachInThirds()
        {
            Start();
            // Reach starts at 1.5 and each wheel step moves it 0.75; the repeated 3 and 1.5 show
            // that it stops at both ends.
            float[] reach = { 2.25f, 3f, 3f, 2.25f, 1.5f, 1.5f };
            int[] dir = { 1, 1, 1, -1, -1, -1 };
            for (int i = 0; i < reach.Length; i++)
            {
                Run("scroll " + dir[i], "frames 1");
                Assert.Equal(reach[i], Pad(1)._position.z, 2);
            }
        }

        [Fact]
        public void AGripPullsTheLookedAtPropIntoTheHandAndTTurnsIt()
        {
            Start();
            // Looking down at the crate and holding right click pulls it into the right hand
            // within 30 frames.
            Run("mouse 0 -4.73", "hold Mouse1", "frames 30");
            Assert.Equal("Crate", Holds(1));
            Quaternion carry = Pad(1)._rotation;
            // With T held, the mouse turns the held item instead of the head, so head yaw stays 0;
            // Backspace puts the carry rotation back.
            Run("hold T", "mouse 3 0", "frames 1", "release T");
            Assert.Equal(0f, ((HmdActionMap)Host.Xr.HMD)._rotation.eulerAngles.y, 2);
            Assert.NotEqual(carry, Pad(1)._rotation);
            Run("press Backspace");
            Assert.Equal(carry, Pad(1)._rotation);
            Run("release Mouse1", "frames 2");
            Assert.Null(Holds(1));
        }

        [Fact]
        public void AHeldGunFiresZoomsAndDrops()
        {
            Start();
            Run("frames 3", "press Alpha1", "hold Mouse0", "frames 1", "release Mouse0", "frames 1");
            Assert.Equal("Handgun", Holds(1));
            Assert.Equal(1, Handgun.shotsFired);
            Run("hold Mouse1", "frames 20");
            // With a gun held, right click narrows the field of view from 90 to below 51 over 20
            // frames, and dropping it with G brings it back to 90.
            Assert.True(Host.Level.Camera.fieldOfView < 51f);
            Run("release Mouse1", "press G", "frames 30");
            Assert.Null(Holds(1));
            Assert.Equal(90f, Host.Level.Camera.fieldOfView, 0);
        }

        [Fact]
        public void AnEmptiedGunReloadsItselfAndRReloadsAtOnce()
        {
            Start();
            Run("frames 3", "press Alpha1");
            for (int i = 0; i < 12; i++) Run("press Mouse0");
            Assert.False(Handgun.HasMagazine());
            Run("frames 20");
            // After the twelfth shot the magazine is gone, and 20 frames later one holding 11 is
            // in. After one more shot, R fills it to 12 with no frames run.
            Assert.Equal(11, Handgun.magazineState.AmmoCount);
            Run("press Mouse0", "frames 50", "press R");
            Assert.Equal(12, Handgun.magazineState.AmmoCount);
        }

        [Fact]
        public void AMeleeItemSwingsAndIsPushedOnLeftClick()
        {
            Start();
            Run("frames 3", "press Alpha2", "hold Mouse0", "frames 4");
            Assert.Equal("Machete", Holds(1));
            Assert.Equal(20f, Body("Machete").velocity.magnitude, 1);
        }

        [Fact]
        public void OnlyMeleeNamesLockAndBatteryOrCombatDoNot()
        {
            foreach (var (key, locks) in new[] { ("Alpha2", true), ("Alpha3", false), ("Alpha4", false) })
            {
                // Start replaces Host with a new level on each pass while Log keeps growing; Run
                // still returns only what its own batch printed.
                Start();
                Run("frames 3", "hold Mouse1", "press " + key, "hold Mouse0", "frames 1");
                // A locked melee item takes left click for its swing; otherwise it grips the left hand.
                Assert.Equal(!locks, Pad(0).GripButton);
                Run("release Mouse0", "release Mouse1", "frames 1");
            }
        }

        [Fact]
        public void AGunBeatsMeleeAndTheRightGunBeatsTheLeft()
        {
            Start();
            Run("frames 3", "press Alpha2");
            // The handgun is put straight into the left hand while the machete is in the right, so
            // left click must go to the gun's hand.
            Host.Level.Hands[0].m_CurrentAttachedGO = Body("Handgun").gameObject;
            Run("frames 7", "hold Mouse0", "frames 1");
            Assert.Equal(1f, Pad(0).Trigger);
            Assert.Equal(0f, Pad(1).Trigger);
            Run("release Mouse0", "frames 1");
            var second = TrueDesktopMod.Example.Level.MakeItem("Revolver", "Guns");
            Host.Level.Hands[1].m_CurrentAttachedGO = second;
            Run("frames 7", "hold Mouse0", "frames 1");
            Assert.Equal(1f, Pad(1).Trigger);
            Assert.Equal(0f, Pad(0).Trigger);
        }

        [Fact]
        public void NumberKeysAndTheInventoryPageTakeAndReturnSlotItems()
        {
            Start();
            // Body slot 0 holds the Handgun. Alpha1 takes it into the right hand and empties the
            // slot, Alpha6 puts it back, and the inventory page's EQUIP and RETURN ITEMS do the
            // same.
            var slot = Host.Level.Rig.GetComponent<RigManager>().inventory.bodySlots[0].inventorySlotReceiver;
            Run("frames 3", "press Alpha1");
            Assert.Equal("Handgun", Holds(1));
            Assert.Null(slot.storedItem);
            Run("press Alpha6");
            Assert.Null(Holds(1));
            Assert.Equal("Handgun", slot.storedItem.name);
            Run("press Escape", "click INVENTORY", "click EQUIP", "frames 2");
            Assert.Equal("Handgun", Holds(1));
            Run("click RETURN ITEMS", "frames 2");
            Assert.Equal("Handgun", slot.storedItem.name);
        }

        [Fact]
        public void NoclipAndTheFlashlightToggleAndRestore()
        {
            Start();
            Run("press V", "hold W", "frames 30", "release W");
            // Noclip turns off every collider under the rig and the pelvis gravity, yet W at yaw 0
            // still carries the rig past z 2 in 30 frames.
            Assert.All(Host.Level.Rig.GetComponentsInChildren<Collider>(), c => Assert.False(c.enabled));
            Assert.False(Host.Level.Pelvis.useGravity);
            Assert.True(Rig.z > 2f);
            Run("press V");
            Assert.All(Host.Level.Rig.GetComponentsInChildren<Collider>(), c => Assert.True(c.enabled));
            Assert.True(Host.Level.Pelvis.useGravity);
            Run("press L");
            var light = Host.Level.Camera.GetComponentInChildren<Light>(true);
            Assert.True(light.enabled);
            Assert.Equal(LightType.Spot, light.type);
        }

        [Fact]
        public void ThirdPersonIsPulledInByTheWallBehind()
        {
            Start();
            Run("mouse 0 3", "press F5", "frames 1");
            Vector3 cam = Host.Level.Camera.transform.position;
            // Third person puts the camera behind the head, below z -0.5, but the wall keeps it
            // within 1.5 of the head point (0, 1.6, 0).
            Assert.True(cam.z < -0.5f && Vector3.Distance(cam, new Vector3(0f, 1.6f, 0f)) < 1.5f);
            Run("press F5", "frames 1");
            Assert.Equal(new Vector3(0f, 1.6f, 0f), Host.Level.Camera.transform.position);
        }

        [Fact]
        public void FreezeKeepsAReleasedPropStillAndXThrowsOne()
        {
            Start();
            // B freezes the gripped crate so that it stays kinematic after release; C opens the
            // page that has UNFREEZE, and closes it again.
            Run("mouse 0 -4.73", "hold Mouse1", "frames 30", "press B", "release Mouse1", "frames 10");
            Assert.True(Body("Crate").isKinematic);
            Run("press C", "click UNFREEZE", "press C");
            Assert.False(Body("Crate").isKinematic);
            // The second mouse line undoes the first so the view is level again; holding X for 40
            // frames before letting go throws the crate toward plus z faster than 10.
            Run("hold Mouse1", "frames 30", "mouse 0 4.73", "frames 1", "hold X", "frames 40", "release X", "frames 1", "release Mouse1");
            Assert.True(Body("Crate").velocity.z > 10f);
        }

        [Fact]
        public void GrippingTheWallClimbsAndSpaceWithWVaultsIt()
        {
            Start();
            // The rig turns to face minus z and walks to the wall, then looks down and grips it
            // with left click, which takes the left hand when no melee item is locked.
            Run("scroll 1", "mouse 30 0", "frames 1", "hold W", "frames 30", "release W", "mouse 0 -5", "frames 1", "hold Mouse0", "frames 10");
            Assert.Equal("Low Wall", Holds(0));
            Run("hold W", "frames 20", "release W");
            Assert.True(Rig.y > 0.4f);
            // Holding W and tapping Space vaults: the rig ends past the wall, below z -1.4, and
            // standing at height 0.
            Run("release Mouse0", "mouse 0 5", "frames 60", "hold W", "hold Space", "frames 1", "release Space", "frames 40", "release W", "frames 90");
            Assert.True(Rig.z < -1.4f && Rig.y == 0f, Rig.ToString());
        }

        [Fact]
        public void EPointsTheRightHandAtTheTargetAndGrips()
        {
            Start();
            // Two wheel steps bring the reach to 3 before E points the right hand at the crate.
            Run("scroll 1", "frames 1", "scroll 1", "frames 1", "mouse 0 -4.73", "hold E", "frames 3");
            Assert.Equal("Crate", Holds(1));
        }

        [Fact]
        public void TheSeatPutsBothHandsOnTheWheelAndADSteer()
        {
            Start();
            // Walking toward plus x for 60 frames reaches the seat, and 40 still frames later both
            // hands are on the wheel; D then moves the right hand along the rim.
            Run("mouse 15 0", "hold W", "frames 60", "release W", "frames 40");
            Assert.Equal("Steering Wheel", Holds(0));
            Assert.Equal("Steering Wheel", Holds(1));
            Vector3 rim = Pad(1)._position;
            Run("hold D", "frames 20");
            Assert.NotEqual(rim, Pad(1)._position);
        }
    }
}
