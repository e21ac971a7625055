using System;
using System.Globalization;
using System.Xml.Linq;

namespace ReSI
{
    /// <summary>
    /// Reads the value of a named child element of the rendezvous server's XML. A missing element
    /// or child, or a value that does not parse, gives the type's default (null, 0,
    /// DateTime.MinValue).
    /// </summary>
    public static class XmlHelper
    {
        public static string GetStringFromXml(this XElement element, string name)
        {
            XElement child = element == null ? null : element.Element(name);
            return child == null ? null : child.Value;
        }

        public static int GetIntFromXml(this XElement element, string name)
        {
            int value;
            int.TryParse(GetStringFromXml(element, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            return value;
        }

        public static ulong GetUInt64FromXml(this XElement element, string name)
        {
            ulong value;
            ulong.TryParse(GetStringFromXml(element, name), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
            return value;
        }

        /// <summary>
        /// A percentage, "42" or "42%" or "42.5", as a whole number.
        /// </summary>
        public static int GetPercentageFromXml(this XElement element, string name)
        {
            string text = GetStringFromXml(element, name);
            double value;
            if (text == null || !double.TryParse(text.Trim().TrimEnd('%'), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return 0;
            return (int) Math.Round(value);
        }

        /// <summary>
        /// A point in time as local time. With unixTime it is given as seconds since 1970-01-01
        /// UTC (the newer API versions); otherwise as the server's local time in text, such as
        /// "2024-05-01 13:45:00".
        /// </summary>
        public static DateTime GetDateTimeFromXml(this XElement element, string name, bool unixTime)
        {
            string text = GetStringFromXml(element, name);
            if (text == null)
                return DateTime.MinValue;

            if (unixTime)
            {
                long seconds;
                if (!long.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds))
                    return DateTime.MinValue;
                return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
            }

            DateTime value;
            DateTime.TryParse(text.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out value);
            return value;
        }
    }
}
