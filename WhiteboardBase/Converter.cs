using System;
using System.Globalization;
using System.Windows.Media;

namespace WhiteboardBase
{
    public static class Converter
    {
        public static SolidColorBrush ToColorBrush(Color color)
        {
            return new SolidColorBrush(color);
        }

        /// <summary>A brush of a colour written as text, such as "#3b80df" or "Red".</summary>
        public static SolidColorBrush ToColorBrush(string color)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }

        /// <summary>The value rounded to an integer; <paramref name="defaultValue"/> when it is not a number.</summary>
        public static int ToInteger(object value, int defaultValue, IFormatProvider provider)
        {
            try
            {
                return Convert.ToInt32(value, provider ?? CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return defaultValue;
            }
        }

        /// <summary>The enum value named by <paramref name="value"/>, ignoring case.</summary>
        public static T ToEnum<T>(object value) where T : struct
        {
            return (T)Enum.Parse(typeof(T), value.ToString(), true);
        }
    }
}
