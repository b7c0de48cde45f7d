// Stand-in for the helper library (BoneLib, BoneLib.BoneMenu): the player's rig parts, set by the
// host when a level is built, and the menu other mods register their settings in.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public static class Player
    {
        public static Hand LeftHand { get; set; }
        public static Hand RightHand { get; set; }
        public static RigManager RigManager { get; set; }
        public static PhysicsRig PhysicsRig { get; set; }
        public static Transform Head { get; set; }

        /// <summary>The T on or above what the hand holds.</summary>
        public static T GetComponentInHand<T>(Hand hand) where T : Component
        {
            GameObject held = hand != null ? hand.m_CurrentAttachedGO : null;
            return held != null ? held.GetComponentInParent<T>() : null;
        }
    }
}

namespace BoneLib.BoneMenu
{
    public abstract class Element
    {
        public string ElementName { get; }
        protected Element(string name) { ElementName = name; }
    }

    public class Page
    {
        public string Name { get; }
        public Page Parent { get; }
        public List<Element> Elements { get; } = new List<Element>();
        internal Page(string name, Page parent) { Name = name; Parent = parent; }

        public Page CreatePage(string name) { var p = new Page(name, this); Elements.Add(new PageLinkElement(p)); return p; }
        public BoolElement CreateBool(string name, bool value, Action<bool> callback) => Add(new BoolElement(name, value, callback));
        public IntElement CreateInt(string name, int value, int increment, int min, int max, Action<int> callback) => Add(new IntElement(name, value, increment, min, max, callback));
        public FloatElement CreateFloat(string name, float value, float increment, float min, float max, Action<float> callback) => Add(new FloatElement(name, value, increment, min, max, callback));
        public EnumElement CreateEnum(string name, Enum value, Action<Enum> callback) => Add(new EnumElement(name, value, callback));
        public FunctionElement CreateFunction(string name, Action callback) => Add(new FunctionElement(name, callback));
        T Add<T>(T e) where T : Element { Elements.Add(e); return e; }
    }

    public static class Menu
    {
        public static Page RootPage { get; } = new Page("BoneMenu", null);
    }

    public class PageLinkElement : Element
    {
        public Page LinkedPage { get; }
        public PageLinkElement(Page page) : base(page.Name) { LinkedPage = page; }
    }

    public class BoolElement : Element
    {
        readonly Action<bool> callback;
        public bool Value { get; private set; }
        public BoolElement(string name, bool value, Action<bool> callback) : base(name) { Value = value; this.callback = callback; }
        public void OnSelect() { Value = !Value; callback?.Invoke(Value); }
    }

    public class IntElement : Element
    {
        readonly int increment, min, max; readonly Action<int> callback;
        public int Value { get; private set; }
        public IntElement(string name, int value, int increment, int min, int max, Action<int> callback) : base(name)
        { Value = value; this.increment = increment; this.min = min; this.max = max; this.callback = callback; }
        public void Increment() { Value = Math.Min(max, Value + increment); callback?.Invoke(Value); }
        public void Decrement() { Value = Math.Max(min, Value - increment); callback?.Invoke(Value); }
    }

    public class FloatElement : Element
    {
        readonly float increment, min, max; readonly Action<float> callback;
        public float Value { get; private set; }
        public FloatElement(string name, float value, float increment, float min, float max, Action<float> callback) : base(name)
        { Value = value; this.increment = increment; this.min = min; this.max = max; this.callback = callback; }
        public void Increment() { Value = Math.Min(max, (float)Math.Round(Value + increment, 4)); callback?.Invoke(Value); }
        public void Decrement() { Value = Math.Max(min, (float)Math.Round(Value - increment, 4)); callback?.Invoke(Value); }
    }

    public class EnumElement : Element
    {
        readonly Action<Enum> callback;
        public Enum Value { get; private set; }
        public EnumElement(string name, Enum value, Action<Enum> callback) : base(name) { Value = value; this.callback = callback; }
        void Step(int d)
        {
            Array values = Enum.GetValues(Value.GetType());
            int i = (Array.IndexOf(values, Value) + d + values.Length) % values.Length;
            Value = (Enum)values.GetValue(i);
            callback?.Invoke(Value);
        }
        public void Increment() => Step(1);
        public void Decrement() => Step(-1);
    }

    public class FunctionElement : Element
    {
        readonly Action callback;
        public FunctionElement(string name, Action callback) : base(name) { this.callback = callback; }
        public void Invoke() => callback?.Invoke();
    }
}
