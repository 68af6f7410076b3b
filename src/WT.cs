/*
 * Keyed texts of the main window's image review and room list. Get looks a key up in WT.json,
 * which ships inside the assembly as an embedded resource.
 */
using System.Collections.Generic;

namespace CyteVan
{
    internal static class WT
    {
        private static Dictionary<string, string>? keyed;

        /// <summary>
        /// Returns the text stored under key in the embedded WT.json, read once on first use.
        /// </summary>
        internal static string Get(string key)
        {
            keyed ??= Texts.Load("CyteVan.WT.json");
            return keyed[key];
        }
    }
}
