// Stand-in for UnityEngine.XR input: the two hand controllers, whose buttons the host presses and
// lets go; the mod reads them through InputDevice.TryGetFeatureValue.
using System.Collections.Generic;

namespace UnityEngine.XR
{
    /// <summary>
    /// Button state lives in one shared set of node and usage-name pairs, which SetButton fills and
    /// TryGetFeatureValue reads.
    /// </summary>
    public enum XRNode { LeftEye, RightEye, CenterEye, Head, LeftHand, RightHand }

    public readonly struct InputFeatureUsage<T>
    {
        public InputFeatureUsage(string name) { this.name = name; }
        public string name { get; }
    }

    public static class CommonUsages
    {
        public static readonly InputFeatureUsage<bool> primaryButton = new InputFeatureUsage<bool>("PrimaryButton");
        public static readonly InputFeatureUsage<bool> secondaryButton = new InputFeatureUsage<bool>("SecondaryButton");
        public static readonly InputFeatureUsage<bool> primary2DAxisClick = new InputFeatureUsage<bool>("Primary2DAxisClick");
        public static readonly InputFeatureUsage<bool> gripButton = new InputFeatureUsage<bool>("GripButton");
        public static readonly InputFeatureUsage<bool> triggerButton = new InputFeatureUsage<bool>("TriggerButton");
        public static readonly InputFeatureUsage<bool> menuButton = new InputFeatureUsage<bool>("MenuButton");
    }

    public readonly struct InputDevice
    {
        private readonly XRNode _node;
        internal InputDevice(XRNode node) { _node = node; }

        /// <summary>
        /// Only hand nodes count as valid, rather than whatever hardware is connected as in Unity.
        /// </summary>
        public bool isValid => _node == XRNode.LeftHand || _node == XRNode.RightHand;

        public bool TryGetFeatureValue(InputFeatureUsage<bool> usage, out bool value)
        {
            value = InputDevices.Pressed.Contains((_node, usage.name));
            return isValid;
        }
    }

    public static class InputDevices
    {
        internal static readonly HashSet<(XRNode, string)> Pressed = new HashSet<(XRNode, string)>();

        public static InputDevice GetDeviceAtXRNode(XRNode node) => new InputDevice(node);

        /// <summary>The player holds (true) or lets go of (false) a button on a controller.</summary>
        public static void SetButton(XRNode node, InputFeatureUsage<bool> usage, bool pressed)
        {
            if (pressed) Pressed.Add((node, usage.name));
            else Pressed.Remove((node, usage.name));
        }
    }
}
