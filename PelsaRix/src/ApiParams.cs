using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace PelsaRix
{
    /// <summary>
    /// Builds the query part of an API URL from an object's public properties, in declaration
    /// order; the caller adds the leading '?'. Names and values are escaped. A null value is sent
    /// empty ("updated_after="), a sequence is sent once per element with "[]" after the name
    /// ("groups[]=batteries&amp;groups[]=chargers"), a DateTime as UTC ISO 8601
    /// ("2024-05-01T10:00:00.0000000Z"), and numbers in the invariant culture.
    /// </summary>
    public static class ApiParams
    {
        public static string ToParamString(object parameters)
        {
            var pairs = new List<string>();

            foreach (var property in parameters.GetType().GetProperties())
            {
                var name = Uri.EscapeDataString(property.Name);
                var value = property.GetValue(parameters);

                if (value is IEnumerable sequence && !(value is string))
                {
                    foreach (var element in sequence)
                    {
                        pairs.Add(name + "[]=" + Uri.EscapeDataString(FormatValue(element)));
                    }
                }
                else
                {
                    pairs.Add(name + "=" + Uri.EscapeDataString(FormatValue(value)));
                }
            }

            return string.Join("&", pairs);
        }

        static string FormatValue(object value)
        {
            switch (value)
            {
                case null:
                    return "";
                case DateTime dateTime:
                    var utc = dateTime.Kind == DateTimeKind.Local
                        ? dateTime.ToUniversalTime()
                        : DateTime.SpecifyKind(dateTime, DateTimeKind.Utc);
                    return utc.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", CultureInfo.InvariantCulture);
                case IFormattable formattable:
                    return formattable.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return value.ToString();
            }
        }
    }
}
