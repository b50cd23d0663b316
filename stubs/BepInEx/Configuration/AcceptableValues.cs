// Stand-in for BepInEx's acceptable-value constraints: validation, clamping and the "# Acceptable ..." config line.
namespace BepInEx.Configuration;

using System;
using System.Globalization;
using System.Linq;

public abstract class AcceptableValueBase {
    protected AcceptableValueBase(Type valueType) {
        ValueType = valueType;
    }

    public Type ValueType { get; }

    public abstract object Clamp(object value);
    public abstract bool IsValid(object value);
    public abstract string ToDescriptionString();
}

public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T> {
    /// <summary>
    /// No null or empty check here, so an empty list fails only later in Clamp; BepInEx throws in
    /// the constructor.
    /// </summary>
    public AcceptableValueList(params T[] acceptableValues) : base(typeof(T)) {
        AcceptableValues = acceptableValues;
    }

    public T[] AcceptableValues { get; }

    // An unlisted value falls back to the first listed one.
    public override object Clamp(object value) {
        return IsValid(value) ? value : AcceptableValues[0];
    }

    public override bool IsValid(object value) {
        return value is T item && AcceptableValues.Contains(item);
    }

    public override string ToDescriptionString() {
        return "# Acceptable values: " + string.Join(", ", AcceptableValues.Select(item => Convert.ToString(item, CultureInfo.InvariantCulture)));
    }
}

public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable {
    /// <summary>
    /// Bounds are not checked here; BepInEx throws unless minValue is below maxValue.
    /// </summary>
    public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T)) {
        MinValue = minValue;
        MaxValue = maxValue;
    }

    public T MinValue { get; }
    public T MaxValue { get; }

    public override object Clamp(object value) {
        if (MinValue.CompareTo(value) > 0) {
            return MinValue;
        }
        return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public override bool IsValid(object value) {
        return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
    }

    public override string ToDescriptionString() {
        return "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture)
            + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }
}
