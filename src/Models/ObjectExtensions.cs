using System.Linq;
using System.Reflection;

namespace ReSI.Models
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// "Name=Value, ..." of the public readable instance properties, for debug logs.
        /// </summary>
        public static string GetPropertiesString(this object o)
        {
            if (o == null)
                return "null";
            return string.Join(", ", o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .Select(p => p.Name + "=" + p.GetValue(o, null)));
        }
    }
}
