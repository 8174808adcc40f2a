// Stand-in for BoneLib, a mod library of the game that can't be had here: the level-load hook, the
// local player's rig and controllers (set by whoever plays the game's part), and BoneMenu pages whose
// elements can be pressed as in the game's menu.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BoneLib
{
    public class LevelInfo { }

    public static class Hooking
    {
        public static event Action<LevelInfo> OnLevelLoaded;

        // Called by the game's part when a level has loaded.
        public static void LevelLoaded(LevelInfo info) => OnLevelLoaded?.Invoke(info);
    }

    public static class Player
    {
        public static RigManager RigManager;
        public static BaseController LeftController;
        public static BaseController RightController;
    }
}

namespace BoneLib.BoneMenu
{
    public class Element
    {
        public string ElementName;

        // A press of the element in the menu; a float element steps by step increments.
        public virtual void Press(int step = 1) { }
    }

    public class Element<T> : Element
    {
        public T Value;
        public Action<T> Callback;

        protected void Set(T value)
        {
            Value = value;
            Callback?.Invoke(value);
        }
    }

    public class BoolElement : Element<bool>
    {
        public override void Press(int step = 1) => Set(!Value);
    }

    public class EnumElement : Element<Enum>
    {
        // Moves to the next value of the enum, wrapping after the last.
        public override void Press(int step = 1)
        {
            Array values = Enum.GetValues(Value.GetType());
            int i = Array.IndexOf(values, Value) + step;
            Set((Enum)values.GetValue(((i % values.Length) + values.Length) % values.Length));
        }
    }

    public class FloatElement : Element<float>
    {
        public float Increment, Min, Max;
        public override void Press(int step = 1) => Set(Math.Clamp(Value + step * Increment, Min, Max));
    }

    public class Page : Element
    {
        public static Page Root { get; } = new Page { ElementName = "Root" };

        public readonly List<Element> Elements = new List<Element>();

        private T Add<T>(T element, string name) where T : Element
        {
            element.ElementName = name;
            Elements.Add(element);
            return element;
        }

        public Page CreatePage(string name, Color color) => Add(new Page(), name);

        public BoolElement CreateBool(string name, Color color, bool startingValue, Action<bool> callback) =>
            Add(new BoolElement { Value = startingValue, Callback = callback }, name);

        public EnumElement CreateEnum(string name, Color color, Enum startingValue, Action<Enum> callback) =>
            Add(new EnumElement { Value = startingValue, Callback = callback }, name);

        public FloatElement CreateFloat(string name, Color color, float startingValue, float increment, float min, float max, Action<float> callback) =>
            Add(new FloatElement { Value = startingValue, Increment = increment, Min = min, Max = max, Callback = callback }, name);
    }
}
