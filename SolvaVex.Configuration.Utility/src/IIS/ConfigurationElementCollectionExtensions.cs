/*
 * Finds the first element in an IIS configuration collection whose tag name and every listed
 * attribute value match, all ignoring case. IISServerManager uses it to locate a module's "add"
 * entry by its name attribute.
 */
using System;
using Microsoft.Web.Administration;

namespace SolvaVex.Configuration.Utility.IIS
{
    internal static class ConfigurationElementCollectionExtensions
    {
        public static ConfigurationElement FindElement(
           this ConfigurationElementCollection collection,
           string elementTagName,
           params string[] keyValues)
        {
            // search the element in base collection
            foreach (ConfigurationElement el in collection)
            {
                // Elements with another tag are skipped, so a match on attributes alone is never
                // enough.
                if (String.Equals(el.ElementTagName, elementTagName,
                    StringComparison.OrdinalIgnoreCase))
                {
                    bool matches = true;

                    // keyValues is read as name/value pairs, e.g. ("name", "MyModule"), so it must
                    // have an even length; an odd length indexes past its end. With no pairs at
                    // all, the first element with the tag matches.
                    for (int i = 0; i < keyValues.Length; i += 2)
                    {
                        object o = el.GetAttributeValue(keyValues[i]);
                        string value = null;

                        // A missing attribute leaves value null, which matches only a null
                        // expected value.
                        if (o != null)
                            value = o.ToString();

                        if (!String.Equals(value, keyValues[i + 1],
                            StringComparison.OrdinalIgnoreCase))
                        {
                            matches = false;
                            break;
                        }
                    }

                    if (matches)
                    {
                        return el;
                    }
                }
            }

            return null;
        }
    }
}
