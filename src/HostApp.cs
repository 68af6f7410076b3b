/*
 * Replaces product wording in interface text so that the initial value of Name becomes the current
 * Name, with four extra pair replacements when Name equals a second value. TranslateInterface
 * registers one class-wide Loaded handler, so each FrameworkElement passes through Translate when
 * it loads. Translate rewrites tooltips, window titles, headers, string content and text blocks.
 * Each loaded TextBlock also gets one Text listener, tracked in a weak table, that reapplies
 * FixBlock when the text changes later; Unloaded removes it and the next Loaded adds it again. Needs guards every write, so strings that need no change are never
 * reassigned.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CyteVan
{
    internal static class HostApp
    {
        internal static string Name { get; set; } = akx.bhk.hF();

        /// <summary>
        /// Weak keys let watched blocks be garbage collected; the stored object is only a presence
        /// marker.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBlock, object> Watched = new();

        internal static string Text(string text)
        {
            // Nothing is rewritten while Name still holds its initial value.
            if (Name == akx.bhk.hF() || string.IsNullOrEmpty(text)) return text;
            if (Name == akx.bhk.hf())
            {
                // These pair replacements run before the general one on the next return, so the
                // general replacement cannot alter their results.
                text = text
                    .Replace(akx.bhk.hG(), akx.bhk.hg())
                    .Replace(akx.bhk.hH(), akx.bhk.hh())
                    .Replace(akx.bhk.hI(), akx.bhk.hi())
                    .Replace(akx.bhk.hJ(), akx.bhk.hj());
            }
            return text.Replace(akx.bhk.hF(), Name);
        }

        internal static void TranslateInterface()
        {
            if (Name == akx.bhk.hF()) return;
            // Passing true runs the handler even when Loaded is already marked handled; elements
            // loaded before this call are never visited.
            EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) => { if (sender is FrameworkElement element) Translate(element); }), true);
        }

        private static bool Needs(string text) => text != null && (text.Contains(akx.bhk.hF()) || (Name == akx.bhk.hf() && text.Contains(akx.bhk.hK())));

        private static void Translate(FrameworkElement element)
        {
            try
            {
                if (element.ToolTip is string tip && Needs(tip)) element.ToolTip = Text(tip);

                switch (element)
                {
                    case Window window when Needs(window.Title): window.Title = Text(window.Title); break;

                    case TextBlock block:
                        // The block is fixed once now, and the listener added below handles later
                        // text changes.
                        FixBlock(block);
                        if (!Watched.TryGetValue(block, out _))
                        {
                            Watched.Add(block, new object());
                            var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
                            System.EventHandler changed = (_, __) => FixBlock(block);
                            descriptor.AddValueChanged(block, changed);
                            RoutedEventHandler unloaded = null;
                            unloaded = (_, __) =>
                            {
                                // The listener is released on unload and added again by the next Loaded.
                                descriptor.RemoveValueChanged(block, changed);
                                Watched.Remove(block);
                                block.Unloaded -= unloaded;
                            };
                            block.Unloaded += unloaded;
                        }
                        break;

                    case HeaderedItemsControl headered when headered.Header is string header && Needs(header):
                        headered.Header = Text(header);
                        break;

                    case HeaderedContentControl content when content.Header is string text && Needs(text):
                        content.Header = Text(text);
                        break;

                    // Window is excluded because a Window whose title needs no change falls
                    // through to this case, and its Content must not be rewritten here.
                    case ContentControl control when control is not Window && control.Content is string value && Needs(value):
                        control.Content = Text(value);
                        break;
                }
            }
            catch (System.InvalidOperationException)
            {
            }
        }

        private static void FixBlock(TextBlock block)
        {
            // Setting Text on a block with several or non-Run inlines would flatten its
            // formatting, so each Run is edited instead.
            if (block.Inlines.Count > 1 || block.Inlines.FirstInline is not (Run or null))
            {
                foreach (var run in Runs(block.Inlines))
                    if (Needs(run.Text)) run.Text = Text(run.Text);
            }
            else if (Needs(block.Text))
            {
                // SetCurrentValue keeps any binding or style value source on TextProperty.
                block.SetCurrentValue(TextBlock.TextProperty, Text(block.Text));
            }
        }

        private static System.Collections.Generic.IEnumerable<Run> Runs(InlineCollection inlines)
        {
            foreach (var inline in inlines.ToList())
            {
                switch (inline)
                {
                    case Run run: yield return run; break;
                    // Spans are walked recursively; other inline types are skipped.
                    case Span span:
                        foreach (var nested in Runs(span.Inlines)) yield return nested;
                        break;
                }
            }
        }
    }
}
