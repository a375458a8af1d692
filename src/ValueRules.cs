using System;
using System.Globalization;
using System.Linq;

namespace PeldeBex.Althing
{
    /// <summary>
    /// What a setting means and what it will accept. Pure, so it is testable without the
    /// game. Settings arrive as text, so the kind comes from the type name the config keeps
    /// plus whether a fixed list of acceptable values exists.
    /// </summary>
    internal static class ValueRules
    {
        /// <param name="convertible">Whether the value can be written back with its own type.
        /// Anything else is edit-locked.</param>
        public static ValueKind Classify(string typeName, bool hasOptions, bool convertible = true)
        {
            // Checked first, so a type that cannot be written back stays read-only even when it
            // has options.
            if (!convertible) return ValueKind.ReadOnly;
            // A list of acceptable values outranks the type name. Any type with options becomes
            // Enum, except KeyCode.
            if (hasOptions) return typeName == "KeyCode" ? ValueKind.KeyCode : ValueKind.Enum;

            switch (typeName)
            {
                case "Boolean": return ValueKind.Bool;
                case "Int16":
                case "Int32":
                case "Int64":
                case "SByte":
                case "UInt16":
                case "UInt32":
                case "UInt64":
                case "Byte": return ValueKind.Int;
                case "Decimal":
                case "Single":
                case "Double": return ValueKind.Float;
                case "String": return ValueKind.String;
                case "KeyCode": return ValueKind.KeyCode;
                default: return ValueKind.Text;
            }
        }

        public static bool TryParseDouble(string text, out double value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Invariant culture and NumberStyles.Float, so "0.5" parses on every locale and "0,5"
            // is refused. "NaN" and "Infinity" parse but are rejected here.
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                   && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        public static bool TryParseInt(string text, double? min, double? max, out long value, out string error)
        {
            value = 0;
            error = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = "Enter a whole number.";
                return false;
            }
            // Integer style only: "5.0" and "1e3" are refused. Values outside the Int64 range fail
            // here, before min and max are checked.
            if (!long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                error = "Enter a whole number.";
                return false;
            }
            return InRange(value, min, max, out error);
        }

        public static bool TryParseFloat(string text, double? min, double? max, out double value, out string error)
        {
            error = null;
            if (!TryParseDouble(text, out value))
            {
                error = "Enter a number, with a dot for decimals.";
                return false;
            }
            return InRange(value, min, max, out error);
        }

        private static bool InRange(double value, double? min, double? max, out string error)
        {
            error = null;
            // A null bound means no limit on that side. The minimum is reported first.
            if (min.HasValue && value < min.Value)
            {
                error = "The smallest allowed is " + Format(min.Value) + ".";
                return false;
            }
            if (max.HasValue && value > max.Value)
            {
                error = "The largest allowed is " + Format(max.Value) + ".";
                return false;
            }
            return true;
        }

        public static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>Short text for numbers: "0.5", "12", not "0.50000000".</summary>
        public static string Format(double value)
        {
            // Up to seven decimals, none when whole: 12.0 gives "12", 0.12345678 gives
            // "0.1234568".
            return value.ToString("0.#######", CultureInfo.InvariantCulture);
        }

        public static double Fraction(double value, double min, double max)
        {
            // An empty or inverted range gives 0 instead of dividing by zero.
            if (max <= min) return 0;
            return Clamp((value - min) / (max - min), 0, 1);
        }

        /// <summary>
        /// Snap a raw slider reading to a usable number. "Gravity 0.0012" is a useless
        /// choice, so the step is chosen from the setting's own range: whole numbers move in
        /// ones, and a fractional range snaps to a power of ten that leaves at most a thousand
        /// steps across its span (a 0..2 range moves by 0.01, a 0..50 range by 0.1).
        /// </summary>
        public static double SliderValue(double raw, double min, double max, bool integer)
        {
            double value = Clamp(raw, min, max);
            // Rounding can pass a fractional bound: with max 2.5, 2.5 rounds to 3, and the second
            // clamp returns 2.5.
            if (integer) return Clamp(Math.Round(value, MidpointRounding.AwayFromZero), min, max);
            double step = Step(max - min);
            // Snaps to multiples of step counted from zero, not from min. For 0..2 the step is
            // 0.01, so 1.2345 becomes 1.23.
            double snapped = Math.Round(value / step, MidpointRounding.AwayFromZero) * step;
            // Rounding to six places removes float noise such as 0.30000000000000004 before
            // clamping.
            return Clamp(Math.Round(snapped, 6), min, max);
        }

        public static double Step(double range)
        {
            // A zero or negative range falls back to step 1, which also keeps the loop below from
            // running on nothing.
            if (range <= 0) return 1;
            // Up from 0.001 in steps of 10 until the range holds no more than a thousand steps.
            double step = 0.001;
            while (range / step > 1000) step *= 10;
            return step;
        }

        /// <summary>
        /// Whether two setting values mean the same thing. Config text can arrive as "50" or
        /// "50.0"; a column that only compares strings would show a changed mark on a
        /// setting nobody touched.
        /// </summary>
        public static bool SameValue(string a, string b)
        {
            if (string.Equals(a, b, StringComparison.Ordinal)) return true;
            if (a == null || b == null) return false;
            double x, y;
            // Numbers compare within 1e-9, so "50" and "50.0" match.
            if (TryParseDouble(a, out x) && TryParseDouble(b, out y)) return Math.Abs(x - y) < 1e-9;
            // Other text matches ignoring case only when it is "true" or "false": "True" equals
            // "true", but "Abc" does not equal "abc".
            return string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase)
                   && (a.Trim().ToLowerInvariant() == "true" || a.Trim().ToLowerInvariant() == "false");
        }
    }
}
