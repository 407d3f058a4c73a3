/*
 * Converts strings to numbers and dates, and objects to strings, returning a caller-supplied
 * fallback instead of throwing when conversion fails. Each converter wraps that type's TryParse,
 * so null, empty, malformed and out-of-range text all take the same fallback path, and parsing
 * follows the current culture's formats.
 */
using System;

namespace Commons
{
    public static class Utility
    {
        public static decimal SafeConvertStringToDecimal(string input, decimal defaultValue = 0)
        {
            decimal ret;
            // TryParse leaves ret at zero on failure, so this assignment is what makes a non-zero
            // fallback take effect.
            if (!decimal.TryParse(input, out ret))
            {
                ret = defaultValue;
            }
            return ret;
        }

        public static double SafeConvertStringToDouble(string input, double defaultValue = 0)
        {
            double ret;
            if (!double.TryParse(input, out ret))
            {
                ret = defaultValue;
            }
            return ret;
        }

        public static float SafeConvertStringToFloat(string input, float defaultValue = 0)
        {
            float ret;
            if (!float.TryParse(input, out ret))
            {
                ret = defaultValue;
            }
            return ret;
        }

        public static int SafeConvertStringToInt(string input, int defaultValue = 0)
        {
            int ret;
            // Example: "12a" with defaultValue 5 fails to parse and returns 5.
            if (!int.TryParse(input, out ret))
            {
                ret = defaultValue;
            }
            return ret;
        }

        public static uint SafeConvertStringToUInt(string input, uint defaultValue = 0)
        {
            uint ret;
            if (!uint.TryParse(input, out ret))
            {
                ret = defaultValue;
            }
            return ret;
        }

        public static short SafeConvertStringToShort(string input, short defaultValue = 0)
        {
            short ret;
            if (!short.TryParse(input, out ret))
            {
                ret = defaultValue;
            }
            return ret;
        }

        public static byte SafeConvertStringToByte(string input, byte defaultValue = 0)
        {
            byte ret;
            // Out-of-range text fails instead of wrapping: "300" yields the default 0.
            if (!byte.TryParse(input, out ret))
            {
                ret = defaultValue;
            }
            return ret;
        }

        public static DateTime SafeConvertStringToDateTime(string input, DateTime defaultValue)
        {
            DateTime ret;
            if (!DateTime.TryParse(input, out ret))
            {
                ret = defaultValue;
            }
            return ret;
        }

        public static string SafeToString(object obj, string defaultValue = null)
        {
            var ret = defaultValue;
            // Null returns defaultValue without calling ToString; an exception from a ToString
            // override is swallowed and also yields defaultValue, while a ToString returning null
            // passes null through.
            if(obj != null)
            {
                try
                {
                    ret = obj.ToString();
                }
                catch
                {
                    ret = defaultValue;
                }
            }
            return ret;
        }
    }
}
