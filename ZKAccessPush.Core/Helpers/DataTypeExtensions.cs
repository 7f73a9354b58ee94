using System;
using System.Linq;

namespace ZKAccessPush.Core.Helpers
{
    public static class DataTypeExtensions
    {
        /// <summary>
        /// Keeps the last length characters; null becomes empty and a shorter string is returned
        /// unchanged.
        /// </summary>
        public static string Right(this string str, int length)
        {
            str = (str ?? string.Empty);
            return (str.Length >= length)
                ? str.Substring(str.Length - length, length)
                : str;
        }

        public static string IntToHex(this int hexValue)
        {
            // Two hex digits at least, for example 10 becomes "0A".
            return hexValue.ToString("X2");
        }

        public static int HexToInt(this string hexValue)
        {
            return int.Parse(hexValue, System.Globalization.NumberStyles.HexNumber);
        }

        public static string DSTDateTimeToHex(this DateTime dateTimeValue)
        {
            /* Note: Date/Time encoding on the Bit State field.
                ItemOffset  Length  Description
                0           8 bit   Month. Valid value from 0-11.
                8           8 bit   Day Valid value from 0-30. A value of 31 means using the last day of the month.
                16          8 bit   Hour. Valid value from 0-23.
                24          8 bit   Minute. Valid value from 0-59. */
            string vMonth = (dateTimeValue.Month - 1).IntToHex();
            string vDay = (dateTimeValue.Day - 1).IntToHex();
            string vHour = dateTimeValue.Hour.IntToHex();
            string vMinute = dateTimeValue.Minute.IntToHex();
            // Month and day are sent from 0 as the layout note says; for example 27 March 02:00
            // gives "021A0200".
            return vMonth + vDay + vHour + vMinute;
        }

        /// <summary>
        /// Convert.ToInt64 throws on a user id that is not numeric; the mask is a .NET numeric
        /// format, so "0000000000" zero-pads to ten digits.
        /// </summary>
        public static string MaskLongValue(string value, string mask)
        {
            var longValue = Convert.ToInt64(value);
            return longValue.ToString(mask);
        }
    }
}
