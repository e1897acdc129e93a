// Stand-in for Gemini's own code (Countersoft.Foundation.Commons): written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Countersoft.Foundation.Commons.Extensions
{
    public static class Extensions
    {
        public static bool IsEmpty(this string value) => string.IsNullOrWhiteSpace(value);

        public static bool HasValue(this string value) => !value.IsEmpty();

        public static int ToInt(this string value, int defaultValue = 0)
        {
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : defaultValue;
        }

        public static double ToDouble(this string value)
        {
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var result) ? result : 0;
        }

        public static bool ToBool(this string value)
        {
            var text = (value ?? string.Empty).Trim();

            return text == "1" || text.Equals("true", StringComparison.InvariantCultureIgnoreCase);
        }

        public static List<int> ToIntList(this string value, char separator = ',', bool distinct = true)
        {
            var values = value.SplitIgnoreEmpty(separator).Where(v => int.TryParse(v.Trim(), out _)).Select(v => int.Parse(v.Trim()));

            return (distinct ? values.Distinct() : values).ToList();
        }

        public static string[] SplitIgnoreEmpty(this string value, char separator)
        {
            return (value ?? string.Empty).Split(separator, StringSplitOptions.RemoveEmptyEntries);
        }

        public static T ToEnum<T>(this string value, T defaultValue = default) where T : struct, Enum
        {
            return Enum.TryParse(value?.Trim(), true, out T result) ? result : defaultValue;
        }

        public static bool IsEmail(this string value)
        {
            return value.HasValue() && Regex.IsMatch(value.Trim(), @"^[^@\s]+@[^@\s]+\.[^@\s]+$");
        }

        public static string ToDelimited<T>(this IEnumerable<T> values, string delimiter) => string.Join(delimiter, values);

        public static string ToJson(this object value) => JsonSerializer.Serialize(value);
    }
}

namespace Countersoft.Foundation.Commons.Core
{
    public static class ParseDateString
    {
        public static DateTime? GetDateForString(string value)
        {
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
        }
    }
}

namespace Countersoft.Foundation.Commons.Entity
{
    public class Pair<TKey, TValue>
    {
        public Pair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; set; }

        public TValue Value { get; set; }
    }
}
