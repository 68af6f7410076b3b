/*
 * Asks for a preset name, the parts to include, a scope and a default flag, and sets a true dialog
 * result only when the entries pass validation. The constructor builds the whole layout in code
 * and wires the handlers. The caller shows the window modally and, after a true result, reads
 * PresetName, Included, ProjectOnly and AsDefault. Cancel or closing the window makes ShowDialog
 * return false, and this class stores nothing itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CyteVan
{
    internal sealed class SavePresetWindow : Window
    {
        /// <summary>
        /// MaxLength counts the raw input, spaces included, while the two-character minimum on save
        /// is checked on the trimmed text.
        /// </summary>
        private readonly TextBox name = new TextBox
        {
            MaxLength = 50,
            Padding = new Thickness(6, 5, 6, 5),
            Margin = new Thickness(0, 0, 0, 10)
        };
        /// <summary>
        /// Holds one box per entry of SettingsPreset.Parts, in that order, each with its part key
        /// in Tag.
        /// </summary>
        private readonly List<CheckBox> parts = new();
        /// <summary>
        /// Shares a group name with onlyHere, so checking one unchecks the other; this one starts
        /// checked.
        /// </summary>
        private readonly RadioButton everywhere = new RadioButton
        {
            Content = Texts.ScopeEverywhere(),
            IsChecked = true,
            GroupName = Texts.ScopeGroup(),
            Margin = new Thickness(0, 0, 0, 4)
        };
        /// <summary>
        /// Assigned in the constructor because its label needs the project name.
        /// </summary>
        private readonly RadioButton onlyHere;
        private readonly CheckBox asDefault = new CheckBox
        {
            Content = Texts.SetAsDefault(),
            Margin = new Thickness(0, 10, 0, 0)
        };
        private readonly TextBlock error = new TextBlock
        {
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(194, 59, 59)),
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap
        };

        /// <summary>
        /// Trimmed, so "  ab " gives "ab", length 2, which passes the minimum.
        /// </summary>
        public string PresetName => name.Text.Trim();

        /// <summary>
        /// Returns the keys from the Tag of each checked box, in Parts order; a null IsChecked
        /// counts as unchecked.
        /// </summary>
        public string[] Included =>
            parts.Where(p => p.IsChecked.GetValueOrDefault())
                 .Select(p => (string)p.Tag)
                 .ToArray();

        /// <summary>
        /// Because the two scope buttons are grouped, false here means the everywhere scope was
        /// chosen.
        /// </summary>
        public bool ProjectOnly => onlyHere.IsChecked.GetValueOrDefault();

        public bool AsDefault => asDefault.IsChecked.GetValueOrDefault();

        public SavePresetWindow(string projectName, IEnumerable<string> existingNames)
        {
            Appearance.Attach(this);
            Title = Texts.SavePresetTitle();
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(Texts.FontFamilyName());
            SetResourceReference(BackgroundProperty, Texts.BackgroundKey());
            SetResourceReference(ForegroundProperty, Texts.ForegroundKey());

            onlyHere = new RadioButton
            {
                Content = Texts.ScopeProjectPrefix() + projectName + Texts.ScopeProjectSuffix(),
                GroupName = Texts.ScopeGroup()
            };

            // Uses ordinal, case-insensitive comparison, so "Interior" is rejected when "interior"
            // already exists; the names are copied once, here.
            var names = new HashSet<string>(existingNames, StringComparer.OrdinalIgnoreCase);

            var root = new StackPanel { Margin = new Thickness(18) };
            root.Children.Add(new TextBlock
            {
                Text = Texts.SavePresetTitle(),
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 12)
            });
            root.Children.Add(Caption(Texts.NameCaption()));
            root.Children.Add(name);
            root.Children.Add(Caption(Texts.PartsCaption()));

            var grid = new UniformGrid { Columns = 2, Margin = new Thickness(0, 0, 0, 10) };
            foreach (var (key, label, note) in SettingsPreset.Parts)
            {
                var content = new StackPanel();
                content.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap });
                // An empty note adds no second line.
                if (note.Length > 0)
                    content.Children.Add(new TextBlock { Text = note, FontSize = 10.5, Opacity = 0.65 });

                // Every part starts checked except the one whose key equals
                // Texts.UncheckedPartKey.
                var check = new CheckBox
                {
                    Content = content,
                    Tag = key,
                    IsChecked = key != Texts.UncheckedPartKey(),
                    Margin = new Thickness(0, 0, 8, 6)
                };
                parts.Add(check);
                grid.Children.Add(check);
            }
            root.Children.Add(grid);

            root.Children.Add(Caption(Texts.ScopeCaption()));
            root.Children.Add(everywhere);
            root.Children.Add(onlyHere);
            root.Children.Add(asDefault);
            root.Children.Add(error);

            var buttons = new DockPanel { Margin = new Thickness(0, 14, 0, 0), LastChildFill = false };
            var save = new Button
            {
                Content = Texts.SaveButton(),
                Padding = new Thickness(14, 6, 14, 6),
                IsDefault = true,
                Foreground = Brushes.White,
                Background = new SolidColorBrush(Color.FromRgb(47, 111, 222)),
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(6, 0, 0, 0)
            };
            var cancel = new Button
            {
                Content = Texts.CancelButton(),
                Padding = new Thickness(12, 6, 12, 6),
                IsCancel = true
            };
            // Both buttons dock right in insertion order, so save sits rightmost with cancel to
            // its left; IsDefault lets Enter trigger save and IsCancel lets Escape close with a
            // false result.
            DockPanel.SetDock(save, Dock.Right);
            DockPanel.SetDock(cancel, Dock.Right);
            buttons.Children.Add(save);
            buttons.Children.Add(cancel);
            root.Children.Add(buttons);

            Content = root;

            // Choosing project scope disables the default box; choosing everywhere enables it
            // again.
            onlyHere.Checked += (_, _) => asDefault.IsEnabled = false;
            everywhere.Checked += (_, _) => asDefault.IsEnabled = true;

            // Checks run in order and stop at the first failure: a trimmed name under two
            // characters, then a name already taken, then no checked parts. Only when all pass
            // does setting DialogResult close the window; until then each failure overwrites the
            // error text.
            save.Click += (_, _) =>
            {
                if (PresetName.Length < 2)
                {
                    error.Text = Texts.ErrorNameTooShort();
                    name.Focus();
                    return;
                }
                if (names.Contains(PresetName))
                {
                    error.Text = Texts.ErrorNameExists();
                    name.Focus();
                    return;
                }
                if (Included.Length == 0)
                {
                    error.Text = Texts.ErrorNoParts();
                    return;
                }
                DialogResult = true;
            };

            // Puts the caret in the name box once the window is shown.
            Loaded += (_, _) => name.Focus();
        }

        private static TextBlock Caption(string text) =>
            new TextBlock
            {
                Text = text,
                FontSize = 12,
                Opacity = 0.7,
                Margin = new Thickness(0, 0, 0, 4)
            };
    }
}
