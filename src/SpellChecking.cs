/*
 * Turns on spell checking, in the language named by ProjectKeys.PtBr, for editable multi-line text
 * boxes. It does this through one class-wide Loaded handler, registered on the first Enable call;
 * boxes that loaded before that call are not reached.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace CyteVan;

/// <summary>Corretor ortográfico em português do Brasil para os campos de texto do aplicativo.</summary>
internal static class SpellChecking
{
    private static bool registered;

    internal static void Enable()
    {
        // Repeat calls return here, so the handler is never registered twice.
        if (registered) return;
        registered = true;
        EventManager.RegisterClassHandler(typeof(TextBox), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            if (sender is not TextBox box || box.IsReadOnly || SpellCheck.GetIsEnabled(box)) return;
            // A box counts as multi-line if it accepts Enter or wraps text; single-line boxes stay
            // unchecked.
            if (!box.AcceptsReturn && box.TextWrapping != TextWrapping.Wrap) return;
            try
            {
                box.Language = XmlLanguage.GetLanguage(ProjectKeys.PtBr);
                SpellCheck.SetIsEnabled(box, true);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException or ArgumentException)
            {
            }
        }), true);
    }
}
