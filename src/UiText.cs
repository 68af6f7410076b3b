/*
 * Keyed texts of the texture workspace. Format looks a key up in UiText.json, which ships inside
 * the assembly as an embedded resource, and fills any {0}-style placeholders with the arguments.
 */
using System.Collections.Generic;
using System.Globalization;

namespace CyteVan
{
    internal static class UiText
    {
        private static Dictionary<string, string>? keyed;

        /// <summary>
        /// Returns the text stored under key in the embedded UiText.json, read once on first use.
        /// </summary>
        internal static string Format(string key, params object[] args)
        {
            keyed ??= Texts.Load("CyteVan.UiText.json");
            string text = keyed[key];
            return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
        }
    }
}
