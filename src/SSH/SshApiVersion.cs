/*
 * Turns the VERSION attribute of an XML document's root element into an ApiVersion value. A
 * missing document, root element or attribute all give Version10. Each listed string maps to its
 * own member.
 */
using System;
using System.Linq;
using System.Xml.Linq;

namespace ReSI.SSH
{
    public class SshApiVersion
    {
        public static ApiVersion FromXml(XDocument xml, string headername)
        {
            if (xml == null)
                return ApiVersion.Version10;

            // Element on an XDocument only looks at the single root element, so this is null
            // unless the root itself is named headername.
            var root = xml.Element(headername);
            if (root == null)
                return ApiVersion.Version10;

            var version = root.Attribute("VERSION");
            if (version == null)
                return ApiVersion.Version10;

            switch (version.Value)
            {
                case "7.3":
                    return ApiVersion.Version73;
                case "7.2":
                    return ApiVersion.Version72;
                case "7.1":
                    return ApiVersion.Version71;
                case "7.0":
                    return ApiVersion.Version70;
                case "6.1":
                    return ApiVersion.Version61;
                case "6.0":
                    return ApiVersion.Version60;
                case "5.5":
                    return ApiVersion.Version55;
                case "5.4":
                    return ApiVersion.Version54;
                case "1.2":
                    return ApiVersion.Version12;
                case "1.1":
                    return ApiVersion.Version11;
                case "1.0":
                    return ApiVersion.Version10;
                // Catches any unlisted string, such as "8.0" or "7.30". Enum.GetValues returns
                // members sorted by underlying value, so Last picks the member with the highest
                // value, not the last one declared.
                default:
                    //assume newest
                    return Enum.GetValues(typeof(ApiVersion)).Cast<ApiVersion>().Last();
            }
        }
    }
}
