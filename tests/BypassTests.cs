/*
 * Checks the start-up path that swaps in the mock headset loader and brings up fake controllers.
 * One test reads the whole log and a state dump taken after one frame. The other points MarrowGame
 * at a fresh XRApi so its devices start unconnected, then shows that a bare new rig leaves them
 * that way and the level's own rig connects them.
 */
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Input;
using Il2CppSLZ.Marrow.Utilities;
using UnityEngine;
using UnityEngine.XR;
using Xunit;

namespace TrueDesktopMod.Tests
{
    public class BypassTests : Play
    {
        [Fact]
        public void StartSwapsTheLoaderPatchesTheChecksAndBootsTheControllers()
        {
            Start();
            Assert.Equal(4, System.Text.RegularExpressions.Regex.Matches(Log.ToString(), "Bypass: patched ").Count);
            string state = Run("frames 1", "state");
            Assert.Contains("xr loaders: MockHMDLoader; loader initialized True", state);
            Assert.Contains("left controller: connected True, initialized True, tracking True, [TrackedDevice, Controller, Left]", state);
            Assert.Contains("right controller: connected True, initialized True, tracking True, [TrackedDevice, Controller, Right]", state);
            Assert.True(((XRDevice)Host.Xr.LeftController).IsTracked);
            // The stub's TryGetFeatureValue always fails, so true here shows the call no longer
            // runs the stub's body.
            Assert.True(new InputDevice().TryGetFeatureValue(new InputFeatureUsage<bool>("IsTracked"), out bool tracked) && tracked);
        }

        [Fact]
        public void OnlyTheRigUnderTheMainCameraRootBootsTheControllers()
        {
            Start();
            var fresh = new XRApi();
            MarrowGame.xr = fresh;
            new GameObject("Other Rig").AddComponent<OpenControllerRig>().OnMarrowReady();
            var left = (XRDevice)fresh.LeftController;
            Assert.False(left.IsConnected);
            Host.Level.ControllerRig.OnMarrowReady();
            Assert.True(left.IsConnected);
            Assert.Equal(InputDeviceCharacteristics.TrackedDevice | InputDeviceCharacteristics.Controller | InputDeviceCharacteristics.Left, left.Characteristics);
        }
    }
}
