using System;

namespace BobsMethods
{
    /// <summary>
    /// Unit conversions.
    /// </summary>
    public static class Conversion
    {
        public enum UnitType
        {
            kilograms,
            pounds,
            KILO = kilograms,
            POUND = pounds,
        }

        /// <summary>
        /// How many kilograms one of each unit is.
        /// </summary>
        private static double InKilograms(UnitType unit)
        {
            switch (unit)
            {
                case UnitType.kilograms: return 1.0;
                case UnitType.pounds: return 0.45359237;
                default: throw new ArgumentOutOfRangeException(nameof(unit));
            }
        }

        public static double GetConversion(double value, UnitType from, UnitType to)
        {
            return value * InKilograms(from) / InKilograms(to);
        }

        /// <summary>
        /// Converts and rounds into the numeric type asked for.
        /// </summary>
        public static T GetConversion<T>(T value, UnitType from, UnitType to) where T : IConvertible
        {
            double result = GetConversion(Convert.ToDouble(value), from, to);
            return (T)Convert.ChangeType(Math.Round(result), typeof(T));
        }
    }
}
