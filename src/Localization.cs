/*
 * Keyed texts of the feedback window. Get looks a key up in Localization.json, which ships inside
 * the assembly as an embedded resource.
 */
using System.Collections.Generic;

namespace CyteVan
{
    internal static class Localization
    {
        private static Dictionary<string, string>? keyed;

        /// <summary>
        /// Returns the text stored under key in the embedded Localization.json, read once on first
        /// use.
        /// </summary>
        internal static string Get(string key)
        {
            keyed ??= Texts.Load("CyteVan.Localization.json");
            return keyed[key];
        }
    }
}
