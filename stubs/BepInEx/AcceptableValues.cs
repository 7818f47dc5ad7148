// Stand-in for the BepInEx mod loader: acceptable values of a setting (AcceptableValueRange clamps).
using System;
using System.Linq;

namespace BepInEx.Configuration
{
    /// <summary>
    /// BepInEx's base class also declares an abstract IsValid check, which this stub leaves out, so
    /// only Clamp and the description line are available.
    /// </summary>
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType) { ValueType = valueType; }

        public Type ValueType { get; }

        /// <summary>The nearest acceptable value.</summary>
        public abstract object Clamp(object value);
        /// <summary>The comment line written above the setting in the .cfg file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue == null) throw new ArgumentNullException(nameof(maxValue));
            if (minValue == null) throw new ArgumentNullException(nameof(minValue));
            if (minValue.CompareTo(maxValue) >= 0) throw new ArgumentException("minValue has to be lower than maxValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public virtual T MinValue { get; }
        public virtual T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override string ToDescriptionString() => "# Acceptable value range: From " + Text(MinValue) + " to " + Text(MaxValue);

        static string Text(T value) => ConfigValueText.ToText(value, typeof(T));
    }
}
