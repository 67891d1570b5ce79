// Stand-in for BoneLib.BoneMenu (the in-game settings menu) — BoneLib is not on this machine.
using System.Globalization;
using UnityEngine;

namespace BoneLib.BoneMenu
{
    /// <summary>A menu entry; the host "presses" it with SetValue (what the player would pick).</summary>
    public abstract class Element
    {
        public string ElementName;
        public Color ElementColor;
        public abstract string Text { get; }
        public abstract void SetValue(string value);
    }

    public class BoolElement : Element
    {
        public bool Value; internal Action<bool> Callback;
        public override string Text => Value ? "true" : "false";
        public override void SetValue(string value) { Value = bool.Parse(value); Callback?.Invoke(Value); }
    }

    public class FloatElement : Element
    {
        public float Value, Increment, MinValue, MaxValue; internal Action<float> Callback;
        public override string Text => Value.ToString(CultureInfo.InvariantCulture);
        public override void SetValue(string value)
        {
            Value = Math.Clamp(float.Parse(value, CultureInfo.InvariantCulture), MinValue, MaxValue);
            Callback?.Invoke(Value);
        }
    }

    public class EnumElement : Element
    {
        public Enum Value; internal Action<Enum> Callback;
        public override string Text => Value.ToString();
        public override void SetValue(string value) { Value = (Enum)Enum.Parse(Value.GetType(), value, true); Callback?.Invoke(Value); }
    }

    public class Page
    {
        /// <summary>Null until the host brings BoneMenu up (set it to a new Page); cleared on host reset.</summary>
        public static Page Root { get; set; }
        static Page() => StandIn.Host.Resetting += () => Root = null;

        public readonly string Name;
        public readonly Color Color;
        public readonly List<Element> Elements = new();
        public readonly List<Page> Pages = new();

        public Page(string name, Color color) { Name = name; Color = color; }

        public Page CreatePage(string name, Color color) { var p = new Page(name, color); Pages.Add(p); return p; }

        public BoolElement CreateBool(string name, Color color, bool value, Action<bool> callback)
            => Add(new BoolElement { ElementName = name, ElementColor = color, Value = value, Callback = callback });

        public FloatElement CreateFloat(string name, Color color, float value, float increment, float min, float max, Action<float> callback)
            => Add(new FloatElement { ElementName = name, ElementColor = color, Value = value, Increment = increment, MinValue = min, MaxValue = max, Callback = callback });

        public EnumElement CreateEnum(string name, Color color, Enum value, Action<Enum> callback)
            => Add(new EnumElement { ElementName = name, ElementColor = color, Value = value, Callback = callback });

        private T Add<T>(T e) where T : Element { Elements.Add(e); return e; }

        /// <summary>Host side: the element with that name on this page or any page below it.</summary>
        public Element Find(string name)
        {
            foreach (var e in Elements) if (e.ElementName == name) return e;
            foreach (var p in Pages) { var e = p.Find(name); if (e != null) return e; }
            return null;
        }
    }
}
