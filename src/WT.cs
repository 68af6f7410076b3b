/*
 * Keyed texts of the main window's image review and room list. Get looks a key up in WT.json,
 * which ships inside the assembly as an embedded resource.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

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
            if (keyed is null)
            {
                using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("CyteVan.WT.json")!;
                keyed = JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
            }
            return keyed[key];
        }
    }
}
