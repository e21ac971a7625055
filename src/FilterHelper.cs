using System;
using System.Collections.Generic;
using System.Linq;

using System.Text.RegularExpressions;
using System.Reflection;
using System.Collections.ObjectModel;

using ReSI.SSH;
using ReSI.Models;

namespace ReSI
{
    public class FilterHelper
    {
        /// <summary>
        /// Returns true when the object passes the filter. An empty filter passes everything.
        /// "key=value" compares one property's ToString exactly. Any other text is a
        /// case-insensitive regex over the listed properties.
        /// </summary>
        public static bool Filter<T>(T @object, string[] properties, string filterstring)
        {
            // no filter specified, filter everything true
            if (string.IsNullOrEmpty(filterstring)) return true;

            // "Port=22" keeps objects whose Port property prints as "22". A missing property or a
            // null value never matches.
            if (filterstring.Contains("="))
            {
                var filterkey = filterstring.Split('=')[0];
                var filtervalue = filterstring.Split('=')[1];

                Logging.Debug("Searching for property {0} == {1}", filterkey, filtervalue);
                var val = GetPropertyValue(@object, filterkey);
                if (val != null)
                {
                    Logging.Debug("Found Value {0} for Property {1}", val, filterkey);
                }
                return val != null && val.ToString() == filtervalue;
            }
            Regex re;

            try
            {
                // do a simple regex for the filterstring
                re = new Regex(filterstring, RegexOptions.IgnoreCase);
            }
            // return filter true if creation of the regex throws an exception
            catch (Exception)
            {
                // A pattern that does not compile, such as "(", lets every object through instead
                // of hiding all of them.
                return true;
            }      

            // series of strings we want to search in
            var values = new List<object>();

            // iterate over the property list
            foreach (var property in properties)
            {

                var listsubsubkeys = new List<string>();

                // split listsearch Property (Property/subkey.subkey.subkey ...)
                var property_to_use = property;
                var listsearch = false;

                // "Forwardings/Port,Host.Name" reads the collection Forwardings and gathers Port
                // and Host.Name from every element. Only ObservableCollections of SshForwarding or
                // Fuser are searched.
                if (property_to_use.Contains("/"))
                {
                    // list search property, to search in lists in a object
                    listsubsubkeys = property_to_use.Split('/')[1].Split(',').ToList();
                    property_to_use = property_to_use.Split('/')[0];

                    listsearch = true;
                }
                else
                {
                    // thanks linq Aggregate ;)
                    var finalproperty = property_to_use.Split('.').Aggregate((object)@object, GetPropertyValue);
                    values.Add(finalproperty);
                }

                // do list search
                if (listsearch)
                {
                    // get list object
                    var listobject = GetPropertyValue(@object, property_to_use);

                    if (listobject is ObservableCollection<SshForwarding>)
                    {
                        var list = listobject as ObservableCollection<SshForwarding>;

                        GetValuesFromList(list, values, listsubsubkeys);
                    }

                    if (listobject is ObservableCollection<Fuser>)
                    {
                        var list = listobject as ObservableCollection<Fuser>;

                        GetValuesFromList(list, values, listsubsubkeys);
                    }
                }
            }

            // search in values with complete string, so search over multiple properties at once is possible
            var stringToSearch = string.Join(" ", values);
            return re.IsMatch(stringToSearch);
        }

        /// <summary>
        /// Returns null when the object is null or its type has no public property of that name.
        /// </summary>
        private static object GetPropertyValue<T>(T @object, string property)
        {
            // get object (includes value)
            var prop = @object != null ? @object.GetType().GetProperty(property) : null;
            // return value
            return prop != null ? prop.GetValue(@object, null) : null;
        }

        /// <summary>
        /// For each dotted key, appends the ToString of that path on every list element. Elements
        /// where the path ends in null are left out.
        /// </summary>
        private static void GetValuesFromList<T>(IList<T> sourcelist, List<object> targetlist, List<string> keys)
        {
            // for each key, do listsearch
            foreach (var liststeps in keys.Select(key => key.Split('.')))
            {
                targetlist.AddRange(sourcelist
                    .Select(o => liststeps.Aggregate((object)o, GetPropertyValue))
                    .Where(listsubobj => listsubobj != null)
                    .Select(listsubobj => listsubobj.ToString()));
            }
        }
    }
}
