// Stand-in for the loader (BepInEx): the limits a config entry's value is kept within.
using System;
using System.Globalization;
using System.Linq;

namespace BepInEx.Configuration
{
    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        // The comment line written above the entry in the file.
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T _min, _max;

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            // Equal limits are accepted here; BepInEx throws unless the minimum is strictly below
            // the maximum.
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue is below minValue");
            _min = minValue;
            _max = maxValue;
        }

        public override object Clamp(object value)
        {
            if (_min.CompareTo(value) > 0) return _min;
            if (_max.CompareTo(value) < 0) return _max;
            return value;
        }

        public override bool IsValid(object value) => _min.CompareTo(value) <= 0 && _max.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", _min, _max);
    }

    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        private readonly T[] _values;

        public AcceptableValueList(params T[] acceptableValues) : base(typeof(T))
        {
            // A null list throws ArgumentException here, where BepInEx throws
            // ArgumentNullException.
            if (acceptableValues == null || acceptableValues.Length == 0) throw new ArgumentException("The list is empty");
            _values = acceptableValues;
        }

        // A value not in the list becomes the first one.
        public override object Clamp(object value) => IsValid(value) ? value : _values[0];

        public override bool IsValid(object value) => value is T v && _values.Contains(v);

        public override string ToDescriptionString() =>
            "# Acceptable values: " + string.Join(", ", _values.Select(v => ConfigValues.Serialize(v, typeof(T))));
    }
}
