/*
 * Lists the stored presets and lets the user delete, rename or toggle the default flag of each.
 * The constructor loads the list once from the store at root and keeps it in memory. Every action
 * changes that list, writes all of it back through Persist, then calls Build to recreate every
 * row, so the rows follow the in-memory list even when a save fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CyteVan
{
    internal sealed class ManagePresetsWindow : Window
    {
        /// <summary>
        /// Passed to both Load and Save, so changes go back to where they were read from.
        /// </summary>
        private readonly string root;
        /// <summary>
        /// Row handlers capture items of this list, so delete, rename and the default toggle act on
        /// these same objects.
        /// </summary>
        private readonly List<SettingsPreset> presets;
        private readonly StackPanel list = new StackPanel();

        public ManagePresetsWindow(string root)
        {
            Appearance.Attach(this);
            this.root = root;
            presets = SettingsPresetStore.Load(root);

            Title = Texts.ManagePresetsTitle();
            Width = 520;
            Height = 460;
            MinHeight = 300;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            FontFamily = new FontFamily(Texts.FontFamilyName());
            SetResourceReference(BackgroundProperty, Texts.BackgroundKey());
            SetResourceReference(ForegroundProperty, Texts.ForegroundKey());

            var dock = new DockPanel { Margin = new Thickness(16) };

            var header = new TextBlock
            {
                Text = Texts.ManagePresetsTitle(),
                FontSize = 17,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 10)
            };
            DockPanel.SetDock(header, Dock.Top);
            dock.Children.Add(header);

            // IsCancel lets Escape close the window too; each change was already written when it
            // was made.
            var close = new Button
            {
                Content = Texts.CloseButton(),
                Padding = new Thickness(14, 6, 14, 6),
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 10, 0, 0),
                IsCancel = true
            };
            DockPanel.SetDock(close, Dock.Bottom);
            dock.Children.Add(close);

            // The header and close button are docked first, so this viewer, as the last child,
            // fills the space between them.
            dock.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = list
            });

            Content = dock;
            Build();
        }

        /// <summary>
        /// Writes the whole list; an I/O or access failure only shows the message and keeps the
        /// in-memory change, so the window and the store can differ until a later save succeeds.
        /// </summary>
        private void Persist()
        {
            try
            {
                SettingsPresetStore.Save(root, presets);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                MessageBox.Show(this, Texts.SaveFailedPrefix() + ex.Message, Texts.PresetsCaption());
            }
        }

        private void Build()
        {
            list.Children.Clear();
            // An empty list shows only a note and no rows.
            if (presets.Count == 0)
            {
                list.Children.Add(new TextBlock
                {
                    Text = Texts.NoPresets(),
                    Opacity = 0.7,
                    TextWrapping = TextWrapping.Wrap
                });
                return;
            }

            // false sorts before true, so presets without a project come first, then project
            // presets, each group sorted by name with current-culture, case-insensitive
            // comparison. Example: global "b", project "A", global "a" become "a", "b", "A".
            var ordered = presets
                .OrderBy(p => p.Project != null)
                .ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase);

            foreach (var preset in ordered)
            {
                var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };

                var delete = new Button
                {
                    Content = Texts.DeleteButton(),
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(6, 0, 0, 0)
                };
                var rename = new Button
                {
                    Content = Texts.RenameButton(),
                    Padding = new Thickness(8, 3, 8, 3),
                    Margin = new Thickness(6, 0, 0, 0)
                };
                // Only presets without a project can be toggled here.
                var makeDefault = new Button
                {
                    Content = preset.IsDefault ? Texts.DefaultOnButton() : Texts.DefaultOffButton(),
                    Padding = new Thickness(8, 3, 8, 3),
                    IsEnabled = preset.Project == null,
                    ToolTip = Texts.DefaultToolTip()
                };
                // Docked right in insertion order: delete sits rightmost, then rename, then the
                // default button; info is added last, so it takes the remaining width.
                DockPanel.SetDock(delete, Dock.Right);
                DockPanel.SetDock(rename, Dock.Right);
                DockPanel.SetDock(makeDefault, Dock.Right);
                row.Children.Add(delete);
                row.Children.Add(rename);
                row.Children.Add(makeDefault);

                var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                info.Children.Add(new TextBlock
                {
                    Text = preset.Name,
                    FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                string scope = preset.Project == null
                    ? Texts.GlobalScopeLabel()
                    : Texts.ProjectScopePrefix() + preset.ProjectName;
                info.Children.Add(new TextBlock
                {
                    Text = scope + Texts.Separator() + preset.Created.ToLocalTime().ToString(Texts.CreatedDateFormat()),
                    FontSize = 11,
                    Opacity = 0.65
                });
                row.Children.Add(info);

                delete.Click += (_, _) =>
                {
                    // Any answer but Yes, including closing the box, keeps the preset.
                    if (MessageBox.Show(this,
                            Texts.ConfirmDeletePrefix() + preset.Name + Texts.ConfirmDeleteSuffix(),
                            Texts.PresetsCaption(),
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Question) != MessageBoxResult.Yes)
                        return;

                    presets.Remove(preset);
                    // Saves first, then rebuilds, so the rows match the list whatever Persist
                    // reports.
                    Persist();
                    Build();
                };

                rename.Click += (_, _) =>
                {
                    var box = new TextBox
                    {
                        Text = preset.Name,
                        MaxLength = 50,
                        Padding = new Thickness(6, 5, 6, 5),
                        Margin = new Thickness(16, 16, 16, 8)
                    };
                    var ok = new Button
                    {
                        Content = Texts.OkButton(),
                        IsDefault = true,
                        Padding = new Thickness(14, 5, 14, 5),
                        Margin = new Thickness(16, 0, 16, 16),
                        HorizontalAlignment = HorizontalAlignment.Right
                    };
                    var panel = new StackPanel();
                    panel.Children.Add(box);
                    panel.Children.Add(ok);
                    var dialog = new Window
                    {
                        Owner = this,
                        Title = Texts.RenamePresetTitle(),
                        Width = 360,
                        SizeToContent = SizeToContent.Height,
                        ResizeMode = ResizeMode.NoResize,
                        WindowStartupLocation = WindowStartupLocation.CenterOwner,
                        Content = panel
                    };
                    Appearance.Attach(dialog);
                    dialog.SetResourceReference(BackgroundProperty, Texts.BackgroundKey());
                    dialog.SetResourceReference(ForegroundProperty, Texts.ForegroundKey());

                    // Closes the dialog only when the trimmed text has at least two characters; a
                    // shorter name leaves it open with no message.
                    ok.Click += (_, _) =>
                    {
                        if (box.Text.Trim().Length >= 2)
                            dialog.DialogResult = true;
                    };

                    // Closing the dialog any other way returns false and leaves the name
                    // unchanged.
                    if (!dialog.ShowDialog().GetValueOrDefault())
                        return;

                    preset.Name = box.Text.Trim();
                    Persist();
                    Build();
                };

                // Clears the flag on every preset, project ones included, then sets this one to
                // the opposite of its old value, so at most one preset is default. Example: A is
                // default; clicking B gives A false and B true; clicking B again leaves none
                // default.
                makeDefault.Click += (_, _) =>
                {
                    bool wasDefault = preset.IsDefault;
                    foreach (var other in presets)
                        other.IsDefault = false;
                    preset.IsDefault = !wasDefault;
                    Persist();
                    Build();
                };

                list.Children.Add(row);
            }
        }
    }
}
