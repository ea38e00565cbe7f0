// Stand-in for BoneLib: the local player's rig, head and hands (set by the host), the game hooks
// (raised by the host) and BoneMenu, whose pages and elements keep what the mod gives them so the
// host can find an element by its path and set it as a user would.
using System;
using System.Collections.Generic;
using System.Numerics;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Avatar = Il2CppSLZ.VRMK.Avatar;

namespace BoneLib
{
    public static class Player
    {
        public static RigManager RigManager { get; set; }
        public static Transform Head { get; set; }
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }

        public static GameObject GetObjectInHand(Hand hand) => hand != null ? hand.m_CurrentAttachedGO : null;
    }

    public static class Hooking
    {
        public static Action<RigManager, float> OnPlayerDamageReceived;
        public static Action<RigManager> OnPlayerResurrected;
        public static Action OnLevelUnloaded;
        public static Action<Gun> OnPostFireGun;
        public static Action<Avatar> OnSwitchAvatarPostfix;
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        protected Element(string name, Color color)
        {
            ElementName = name;
            ElementColor = color;
        }

        public string ElementName { get; }
        public Color ElementColor { get; }
    }

    public sealed class Page : Element
    {
        private Page(string name, Color color) : base(name, color) { }

        public static Page Root { get; } = new Page("BoneMenu", Color.white);

        public List<Element> Elements { get; } = new List<Element>();

        public Page CreatePage(string name, Color color)
            => Add(new Page(name, color));

        public BoolElement CreateBool(string name, Color color, bool startValue, Action<bool> callback)
            => Add(new BoolElement(name, color, startValue, callback));

        public FloatElement CreateFloat(string name, Color color, float startValue, float increment, float minValue, float maxValue, Action<float> callback)
            => Add(new FloatElement(name, color, startValue, increment, minValue, maxValue, callback));

        public IntElement CreateInt(string name, Color color, int startValue, int increment, int minValue, int maxValue, Action<int> callback)
            => Add(new IntElement(name, color, startValue, increment, minValue, maxValue, callback));

        private T Add<T>(T element) where T : Element
        {
            Elements.Add(element);
            return element;
        }
    }

    public sealed class BoolElement : Element
    {
        private readonly Action<bool> _callback;

        public BoolElement(string name, Color color, bool value, Action<bool> callback) : base(name, color)
        {
            Value = value;
            _callback = callback;
        }

        public bool Value { get; private set; }

        /// <summary>A click: the value changes and the callback runs.</summary>
        public void SetValue(bool value)
        {
            Value = value;
            _callback?.Invoke(value);
        }
    }

    /// <summary>A slider: the value stays within its bounds, as the menu's arrows keep it.</summary>
    public abstract class NumberElement<T> : Element where T : INumber<T>
    {
        private readonly Action<T> _callback;

        protected NumberElement(string name, Color color, T value, T increment, T min, T max, Action<T> callback) : base(name, color)
        {
            Value = value;
            Increment = increment;
            MinValue = min;
            MaxValue = max;
            _callback = callback;
        }

        public T Value { get; private set; }
        public T Increment { get; }
        public T MinValue { get; }
        public T MaxValue { get; }

        public void SetValue(T value)
        {
            Value = T.Clamp(value, MinValue, MaxValue);
            _callback?.Invoke(Value);
        }
    }

    public sealed class FloatElement : NumberElement<float>
    {
        public FloatElement(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            : base(name, color, value, increment, min, max, callback) { }
    }

    public sealed class IntElement : NumberElement<int>
    {
        public IntElement(string name, Color color, int value, int increment, int min, int max, Action<int> callback)
            : base(name, color, value, increment, min, max, callback) { }
    }
}
