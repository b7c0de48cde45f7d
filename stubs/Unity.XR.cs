// Stand-in for the Unity XR packages (UnityEngine.XR, UnityEngine.XR.Management, Unity.XR.MockHMD):
// with no headset attached, input devices report no feature values.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace UnityEngine.XR
{
    [Flags]
    public enum InputDeviceCharacteristics : uint
    {
        None = 0, HeadMounted = 1, Camera = 2, HeldInHand = 4, HandTracking = 8, EyeTracking = 16,
        TrackedDevice = 32, Controller = 64, TrackingReference = 128, Left = 256, Right = 512, Simulated6DOF = 1024,
    }

    public struct InputFeatureUsage<T>
    {
        public string name { get; }
        public InputFeatureUsage(string usageName) { name = usageName; }
    }

    public struct InputDevice
    {
        public bool m_Initialized;
        /// <summary>No hardware: every feature read fails.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value) { value = false; return false; }
    }
}

namespace UnityEngine.XR.Management
{
    public class XRLoader : ScriptableObject { }

    public class XRManagerSettings : ScriptableObject
    {
        /// <summary>
        /// Unity fills this list from the project's XR settings, but this stub always starts it
        /// with one loader named OpenXRLoader.
        /// </summary>
        public Il2CppSystem.Collections.Generic.List<XRLoader> loaders { get; } =
            new Il2CppSystem.Collections.Generic.List<XRLoader> { new XRLoader { name = "OpenXRLoader" } };
    }

    public class XRGeneralSettings : ScriptableObject
    {
        public XRManagerSettings Manager { get; } = new XRManagerSettings();
        public static XRGeneralSettings Instance { get; } = new XRGeneralSettings();
    }
}

namespace Unity.XR.MockHMD
{
    public class MockHMDLoader : UnityEngine.XR.Management.XRLoader
    {
        public MockHMDLoader() { name = "MockHMDLoader"; }
    }
}
