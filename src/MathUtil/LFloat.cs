using System;

namespace MathUtil
{
    /// <summary>
    /// Fixed-point number: the value times Precision, held in a long, so results are the same on
    /// every machine.
    /// </summary>
    [Serializable]
    public struct LFloat
    {
        public const long Precision = 1000;

        public long rawValue;

        public static LFloat operator /(int a, LFloat b) => new LFloat { rawValue = a * Precision * Precision / b.rawValue };

        /// <summary>Drops the fraction, toward zero.</summary>
        public static explicit operator int(LFloat value) => (int)(value.rawValue / Precision);
    }
}
