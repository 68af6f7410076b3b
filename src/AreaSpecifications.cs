/*
 * Builds a scene-specification editor at run time. Area groups become Expanders holding combos and
 * free-text boxes, each filled from the saved notes and registered in the editors list as a note
 * key with a reader. ReadFields runs every reader, adds the vehicle choice, and yields the
 * key-to-value map that Notes and NotesFor pass to SceneSpecificationNotes.Merge. A snapshot of
 * that map and of the selections is taken at the end of the constructor and again by
 * AcceptChanges, and HasChanges compares against it. ShowCategory only changes which Expanders are
 * visible and open. The constructor builds in a fixed order, because AddFields needs the garage
 * group to exist first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace CyteVan;

/// Left-pane editor for the scene specifications of one area (interior or exterior).
/// Field combos end with a "Custom" item that swaps in a free-text box.
public partial class AreaSpecifications : UserControl
{
    /// <summary>
    /// The notes text as given to the constructor. Notes always merges into this, and nothing here
    /// replaces it, AcceptChanges included.
    /// </summary>
    readonly string original;
    /// <summary>
    /// The same notes split by SceneSpecificationNotes.Lines; every initial value in the
    /// constructor and AddFields is looked up here.
    /// </summary>
    private readonly string[] originalLines;
    // Current choice per slot; the slot combos that don't write notes write here.
    readonly string[] selections;
    /// <summary>
    /// Baseline copies for HasChanges, set at the end of construction and replaced by
    /// AcceptChanges.
    /// </summary>
    string[] initialSelections;
    /// <summary>
    /// Field map from ReadFields at the last baseline. It is compared key by key, so a key that
    /// appears or disappears counts as a change.
    /// </summary>
    private Dictionary<string, string> initialFields;

    // Whether the notes hold a vehicle entry. Without one, an untouched choice writes
    // nothing instead of a "None" value.
    private bool carWasSpecified;

    // Garage group; vehicle groups are placed inside it.
    private StackPanel? poolGroup;

    /// Fired on every edit to the fields this editor persists.
    internal event Action? Changed;

    /// <summary>
    /// The area this editor was built for; it decides which of the two group lists is shown.
    /// </summary>
    internal SpecArea Area { get; }

    // Note key and reader for each editor built here.
    private readonly List<(string Key, Func<string> Read)> editors = [];

    /// <summary>
    /// choices holds the item list per slot and selected the starting choice per slot, indexed the
    /// same way. Slots 2, 3 and 4 are read here and slots 0 and 1 in AddFields, so both arrays need
    /// at least five entries.
    /// </summary>
    internal AreaSpecifications(SpecArea area, string[][] choices, string[] selected, string notes)
    {
        InitializeComponent();

        Area = area;
        original = notes;
        originalLines = SceneSpecificationNotes.Lines(notes);
        // A vehicle entry counts as present when its saved value is non-empty.
        carWasSpecified = SceneSpecificationNotes.Value(
            originalLines, SpecArea.Exterior, DiagnosticLocalization.Active.SpecCarSection).Length > 0;
        // Two separate copies, so combo edits to selections leave the baseline untouched.
        selections = [.. selected];
        initialSelections = [.. selected];

        InsideGroups.Visibility = area == SpecArea.Interior
            ? Visibility.Visible : Visibility.Collapsed;
        ExteriorFields.Visibility = area == SpecArea.Exterior
            ? Visibility.Visible : Visibility.Collapsed;

        // Slot 4 is written to the notes, with a free-text box for its "Custom" item;
        // the other slots only update the shared selections.
        ComboBox Combo(StackPanel panel, SpecArea area, int slot, string label)
        {
            // For slot 4, ChoiceValue looks up the saved choice for this label, with selections[4]
            // and the slot's choices also passed in; other slots show the shared selection as is.
            var people = slot == 4;
            var value = people
                ? SceneSpecificationNotes.ChoiceValue(originalLines, area, label, selections[slot], choices[slot])
                : selections[slot];
            var combo = new ComboBox { ItemsSource = choices[slot], SelectedItem = value };
            panel.Children.Add(new TextBlock { Text = label });
            panel.Children.Add(combo);
            if (people)
            {
                // Free text for the people description, shown together with the hint only while
                // the combo is on Custom.
                var customPeople = new TextBox
                {
                    Text = SceneSpecificationNotes.Value(
                        originalLines, area, DiagnosticLocalization.Active.SpecPeopleDescription),
                    ToolTip = DiagnosticLocalization.Active.SpecPeopleTip,
                    AcceptsReturn = false,
                    MaxLength = 400,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 4, 0, 8),
                };
                var hint = new TextBlock
                {
                    Text = DiagnosticLocalization.Active.SpecPeopleHint,
                    FontSize = 11, Opacity = 0.75, Margin = new Thickness(0, 4, 0, 0),
                };
                // Shared by the hint and the text box, and run once now so the initial state
                // matches the loaded choice.
                void UpdatePeople() =>
                    customPeople.Visibility = hint.Visibility =
                        (string)combo.SelectedItem == DiagnosticLocalization.Active.SpecCustom
                            ? Visibility.Visible : Visibility.Collapsed;
                combo.SelectionChanged += (_, _) => UpdatePeople();
                UpdatePeople();
                panel.Children.Add(hint);
                panel.Children.Add(customPeople);
                // Reads as empty while hidden, so a description typed and then left behind by
                // moving off Custom is not saved.
                editors.Add(
                    (SceneSpecificationNotes.Key(area, DiagnosticLocalization.Active.SpecPeopleDescription),
                     () => customPeople.Visibility == Visibility.Visible ? customPeople.Text : ""));
            }
            // The people combo writes a value only when it differs from the shared selection;
            // matching it writes an empty string. Example: selections[4] is A and the user picks
            // B, so the key gets B; picking A again writes empty.
            if (people)
                editors.Add(
                    (SceneSpecificationNotes.Key(area, label),
                     () => (string)combo.SelectedItem == selections[slot] ? "" : (string)combo.SelectedItem));
            else
                combo.SelectionChanged += (_, _) => selections[slot] = (string)combo.SelectedItem;
            return combo;
        }

        // Each area's first group is built before AddFields runs, so it comes first in its list.
        var insideRoot = AddGroup(InsideGroups, DiagnosticLocalization.Active.SpecRoomsSection);
        Combo(insideRoot, SpecArea.Interior, 4, DiagnosticLocalization.Active.SpecPeopleCombo);

        var outsideRoot = AddGroup(OutsideGroups, DiagnosticLocalization.Active.SpecSurroundingsSection);
        // The surroundings combo is slot 2, so it only updates selections[2]. Its free-text box
        // below is written to the notes under the circumstances key.
        var surroundings = Combo(outsideRoot, SpecArea.Exterior, 2,
                                 DiagnosticLocalization.Active.SpecSurroundingsCombo);
        var customSurroundings = new TextBox
        {
            Text = SceneSpecificationNotes.Value(
                originalLines, SpecArea.Exterior, DiagnosticLocalization.Active.SpecCircumstances),
            ToolTip = DiagnosticLocalization.Active.SpecCircumstancesTip,
            AcceptsReturn = false,
            MaxLength = 500, Margin = new Thickness(0, 4, 0, 8),
        };
        void UpdateSurroundings() =>
            customSurroundings.Visibility =
                (string)surroundings.SelectedItem == DiagnosticLocalization.Active.SpecCustom
                    ? Visibility.Visible : Visibility.Collapsed;
        surroundings.SelectionChanged += (_, _) => UpdateSurroundings();
        UpdateSurroundings();
        outsideRoot.Children.Add(customSurroundings);
        // Like the people description, this reads as empty unless the surroundings combo is on
        // Custom.
        editors.Add(
            (SceneSpecificationNotes.Key(
                 SpecArea.Exterior, DiagnosticLocalization.Active.SpecCircumstances),
             () => customSurroundings.Visibility == Visibility.Visible
                 ? customSurroundings.Text : ""));
        // Must be assigned before AddFields, which puts the vehicle group's fields into this group
        // instead of a new Expander.
        poolGroup = AddGroup(OutsideGroups, DiagnosticLocalization.Active.SpecGarageSection);
        Combo(poolGroup, SpecArea.Exterior, 3, DiagnosticLocalization.Active.SpecGarage);
        // The exterior people combo shares selections[4] with the interior one but has its own
        // note keys, since Key takes the area.
        Combo(outsideRoot, SpecArea.Exterior, 4, DiagnosticLocalization.Active.SpecPeopleCombo);

        AddFields(InsideGroups, SpecArea.Interior);
        AddFields(OutsideGroups, SpecArea.Exterior);

        // The vehicle choice: 0 none, 1 a model in the garage, 2 a custom description.
        var carValue = SceneSpecificationNotes.Value(
            originalLines, SpecArea.Exterior, DiagnosticLocalization.Active.SpecCarSection);
        // Any value other than the Garage and Custom texts, empty included, selects index 0. Model
        // and description text are loaded whatever the choice, so switching to them shows the
        // saved text.
        CarChoice.SelectedIndex = carValue == DiagnosticLocalization.Active.Garage
            ? 1
            : carValue == DiagnosticLocalization.Active.Custom ? 2 : 0;
        CarModel.Text = SceneSpecificationNotes.Value(
            originalLines, SpecArea.Exterior, DiagnosticLocalization.Active.SpecVehicleModel);
        CarCustom.Text = SceneSpecificationNotes.Value(
            originalLines, SpecArea.Exterior, DiagnosticLocalization.Active.SpecCarDescription);
        // Shows at most one of the two panels: garage for index 1, custom for index 2, neither for
        // 0.
        void UpdateCarPanels()
        {
            GarageCarPanel.Visibility = CarChoice.SelectedIndex == 1
                ? Visibility.Visible : Visibility.Collapsed;
            CustomCarPanel.Visibility = CarChoice.SelectedIndex == 2
                ? Visibility.Visible : Visibility.Collapsed;
        }
        CarChoice.SelectionChanged += (_, _) => UpdateCarPanels();
        UpdateCarPanels();

        // Taken only after every editor above has populated, so only real edits count.
        initialFields = ReadFields();
        // Routed handlers on the root catch text and selection changes from every control inside
        // it, including those added at run time. They are attached last so the setup above raises
        // no Changed.
        Fields.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(
            (_, _) => Changed?.Invoke()));
        Fields.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(
            (_, _) => Changed?.Invoke()));
    }

    /// Adds an Expander with the given header to the list. The returned panel holds the
    /// group's own controls.
    private static StackPanel AddGroup(StackPanel parent, string title)
    {
        // The margin indents the group's controls under the Expander header.
        var content = new StackPanel { Margin = new Thickness(12, 8, 12, 2) };
        parent.Children.Add(new Expander { Header = title, Content = content });
        return content;
    }

    /// Field groups belonging to an area, each in its own Expander. Every field gets a combo
    /// with a leading empty item, its standard values and a trailing "Custom" item, which
    /// swaps in a free-text box.
    private void AddFields(StackPanel panel, SpecArea area)
    {
        // Groups marked Both appear in each area's list, with their note keys built from that
        // area.
        foreach (var group in SceneSpecificationNotes.Groups.Where(
                     g => g.Area == area || g.Area == SpecArea.Both))
        {
            // In either pass, a group titled as the vehicle group adds its fields to the garage
            // group instead of a new Expander.
            var target = group.Title == DiagnosticLocalization.Active.SpecVehicleGroup && poolGroup != null
                         ? poolGroup
                         : AddGroup(panel, group.Title);
            foreach (var field in group.Fields)
            {
                var value = SceneSpecificationNotes.Value(originalLines, area, field.Label);
                // A lighting value saved as the Portuguese lights-off text is shown as the active
                // language's saved lights-off text.
                if (field.Label.StartsWith(
                        DiagnosticLocalization.Active.SpecLighting, StringComparison.Ordinal)
                    && value == DiagnosticLocalization.Portuguese.SpecLightsOff)
                    value = DiagnosticLocalization.Active.SpecLightsOffSaved;

                // The value used when the notes hold nothing: scene follows selections[0],
                // interior furniture follows selections[1], and everything else is unspecified.
                // The reader below also depends on it.
                var fallback = field.Label switch
                {
                    var label when label == DiagnosticLocalization.Active.SpecScene => selections[0],
                    var label when label == DiagnosticLocalization.Active.SpecFurniture
                                   && area == SpecArea.Interior => selections[1],
                    _ => DiagnosticLocalization.Active.SpecUnspecified,
                };
                if (value.Length == 0)
                    value = fallback;

                // isCustom is true for the unspecified value, which selects the leading empty item
                // at index 0.
                var isCustom = value == DiagnosticLocalization.Active.SpecUnspecified;
                // For Choices [A, B, C], the items are [empty, A, B, C, Custom] and customIndex is
                // 4. Value B gives listIndex 1 and index 2; value X gives listIndex -1 and index
                // 4, with X in the text box.
                var listIndex = Array.IndexOf(field.Choices, value);
                var customIndex = field.Choices.Length + 1;
                var box = new ComboBox
                {
                    ItemsSource = field.Choices
                                       .Prepend(DiagnosticLocalization.Active.SpecEmpty)
                                       .Append(DiagnosticLocalization.Active.SpecCustom).ToArray(),
                    // An out-of-list value lands on "Custom", not on the leading empty item.
                    SelectedIndex = isCustom ? 0
                                            : listIndex >= 0 ? listIndex + 1 : customIndex,
                };
                // Holds the saved value only when it was outside the list; otherwise it starts
                // empty.
                var custom = new TextBox
                {
                    Text = !isCustom && listIndex < 0 ? value : "",
                    Margin = new Thickness(0, 0, 0, 8),
                    Visibility = box.SelectedIndex == customIndex
                                     ? Visibility.Visible : Visibility.Collapsed,
                };
                // Text typed here is kept while the box is hidden, but the reader ignores it
                // unless Custom is selected.
                box.SelectionChanged += (_, _) => custom.Visibility =
                    box.SelectedIndex == customIndex ? Visibility.Visible : Visibility.Collapsed;
                // Lamp fields get an item template from resources and a color chip below the text
                // box.
                var lamp = field.Label.StartsWith(
                    DiagnosticLocalization.Active.SpecLampPrefix, StringComparison.Ordinal);
                if (lamp)
                    box.ItemTemplate = (DataTemplate)FindResource("LightOptionTemplate");

                target.Children.Add(new TextBlock { Text = field.Label, Margin = new Thickness(0, 8, 0, 4) });
                target.Children.Add(box);
                target.Children.Add(custom);

                if (lamp)
                {
                    var chip = new System.Windows.Controls.Border
                    {
                        Width = 36, Height = 16, CornerRadius = new CornerRadius(4),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        ToolTip = DiagnosticLocalization.Active.SpecColorChipTip,
                    };
                    void Refresh()
                    {
                        // The custom text goes through KelvinBrushConverter with the invariant
                        // culture; a result that is not a Brush leaves the background null.
                        chip.Background = new KelvinBrushConverter().Convert(
                            custom.Text, typeof(Brush), null,
                            System.Globalization.CultureInfo.InvariantCulture) as Brush;
                        // The chip shows only while Custom is selected and there is a brush to
                        // show.
                        chip.Visibility = box.SelectedIndex == customIndex
                                          && chip.Background != null
                                              ? Visibility.Visible : Visibility.Collapsed;
                    }
                    custom.TextChanged += (_, _) => Refresh();
                    box.SelectionChanged += (_, _) => Refresh();
                    Refresh();
                    target.Children.Add(chip);
                }

                // Custom writes its text, a list item writes itself, and the empty item writes
                // either empty or the unspecified text. The unspecified text is written when the
                // fallback is a selection, so on reload the field keeps the empty item instead of
                // taking that selection again. Where the fallback is already unspecified, empty
                // reloads the same way.
                editors.Add((
                    SceneSpecificationNotes.Key(area, field.Label),
                    () => box.SelectedIndex == customIndex
                              ? custom.Text
                              : box.SelectedIndex > 0 ? (string)box.SelectedItem!
                              : fallback == DiagnosticLocalization.Active.SpecUnspecified
                                  ? ""
                                  : DiagnosticLocalization.Active.SpecUnspecified));
            }
        }
    }

    /// <summary>
    /// Runs every editor reader and adds the vehicle entries. The result feeds Notes, NotesFor, the
    /// baselines and HasChanges.
    /// </summary>
    private Dictionary<string, string> ReadFields()
    {
        // Keys must be distinct, since ToDictionary throws on a repeated key.
        var fields = editors.ToDictionary(item => item.Key, item => item.Read());
        var present = CarChoice.SelectedIndex == 1;
        var custom = CarChoice.SelectedIndex == 2;
        // With no vehicle chosen, "None" is written only when the notes already held a
        // vehicle entry; otherwise the value stays empty.
        fields[SceneSpecificationNotes.Key(SpecArea.Exterior, DiagnosticLocalization.Active.SpecCarSection)]
            = present
                  ? DiagnosticLocalization.Active.Garage
                  : custom
                      ? DiagnosticLocalization.Active.Custom
                      : carWasSpecified
                          ? DiagnosticLocalization.Active.SpecCarNone
                          : "";
        // Model and description keys are added only for their own choice, so the map's key count
        // changes with the vehicle choice.
        if (present)
            fields[SceneSpecificationNotes.Key(
                       SpecArea.Exterior, DiagnosticLocalization.Active.SpecVehicleModel)]
                = CarModel.Text;
        if (custom)
            fields[SceneSpecificationNotes.Key(
                       SpecArea.Exterior, DiagnosticLocalization.Active.SpecCarDescription)]
                = CarCustom.Text;
        return fields;
    }

    internal bool HasChanges
    {
        get
        {
            var fields = ReadFields();
            // Any difference counts: the selections in order, the number of keys, or a key that is
            // missing from or differs in the baseline. Because counts are compared, a key dropped
            // from the current map is caught too.
            return !initialSelections.SequenceEqual(selections)
                   || fields.Count != initialFields.Count
                   || fields.Any(pair => !initialFields.TryGetValue(pair.Key, out var value)
                                         || value != pair.Value);
        }
    }

    /// <summary>
    /// A copy, so callers can't alter the selections through it.
    /// </summary>
    internal string[] Values => [.. selections];

    /// <summary>
    /// Always merges into the notes given at construction, while NotesFor merges into whatever
    /// notes it is given.
    /// </summary>
    internal string Notes => SceneSpecificationNotes.Merge(original, ReadFields());

    /// Merges this editor's edits into the given notes.
    internal string NotesFor(string current) => SceneSpecificationNotes.Merge(current, ReadFields());

    /// <summary>
    /// Makes the current state the new baseline, so HasChanges reads false until the next edit.
    /// </summary>
    internal void AcceptChanges()
    {
        initialSelections = [.. selections];
        initialFields = ReadFields();
        // Once a vehicle choice has been saved, a later "no vehicle" is written as "None".
        if (CarChoice.SelectedIndex > 0)
            carWasSpecified = true;
    }

    /// Shows only the groups that belong to the given category. This only shows or hides
    /// groups; it does not write to the notes.
    internal void ShowCategory(string category)
    {
        // Each call sets the visibility and expansion of every group Expander in both lists anew.
        foreach (var list in new[] { InsideGroups, OutsideGroups })
            foreach (var expander in list.Children.OfType<Expander>())
            {
                if (category == DiagnosticLocalization.Active.CategoryLighting)
                    expander.Style = (Style)FindResource("ColoredGroupHeader");
                else
                    expander.ClearValue(FrameworkElement.StyleProperty);
                // The room features and lighting features groups stay hidden under every category.
                var hidden = expander.Header is string title
                             && (title == DiagnosticLocalization.Active.SpecRoomFeaturesSection
                                 || title == DiagnosticLocalization.Active.SpecLightingFeaturesSection);
                // A group without a string header is matched as an empty title.
                expander.Visibility = hidden || !ScopesApply(expander.Header as string ?? "")
                    ? Visibility.Collapsed : Visibility.Visible;
                // A specific category opens its visible groups; the broad ones leave them closed.
                expander.IsExpanded = !(category == DiagnosticLocalization.Active.CategoryAll
                                        || category == DiagnosticLocalization.Active.CategoryGeneral)
                                      && expander.Visibility == Visibility.Visible;
            }

        // Vehicle presence/custom lives outside the two lists above.
        if (ExteriorFields.Children[0] is FrameworkElement garageBox)
            garageBox.Visibility = category == DiagnosticLocalization.Active.CategoryAll
                                   || category == DiagnosticLocalization.Active.CategoryVehicle
                                   || category == DiagnosticLocalization.Active.CategorySurroundings
                                   || category == DiagnosticLocalization.Active.CategoryGarage
                ? Visibility.Visible : Visibility.Collapsed;

        // Whether a group belongs to the selected category. Categories not listed here
        // leave every group visible.
        bool ScopesApply(string title)
        {
            // Titles are compared with the group headers, so each list below names the groups a
            // category keeps.
            if (category == DiagnosticLocalization.Active.CategoryGeneral)
                return title == DiagnosticLocalization.Active.SpecScene
                       || title == DiagnosticLocalization.Active.SpecSceneSection
                       || title == DiagnosticLocalization.Active.SpecTimeOfDaySection
                       || title == DiagnosticLocalization.Active.SpecWeatherSection
                       || title == DiagnosticLocalization.Active.SpecCameraSection
                       || title == DiagnosticLocalization.Active.SpecStyleSection;
            if (category == DiagnosticLocalization.Active.CategoryLighting)
                return title == DiagnosticLocalization.Active.SpecLightingSection
                       || title == DiagnosticLocalization.Active.SpecLightsSection
                       || title == DiagnosticLocalization.Active.SpecWindowsSection;
            if (category == DiagnosticLocalization.Active.CategoryLandscape)
                return title == DiagnosticLocalization.Active.SpecVegetationSection
                       || title == DiagnosticLocalization.Active.SpecGarage
                       || title == DiagnosticLocalization.Active.SpecGarageSection
                       || title == DiagnosticLocalization.Active.SpecVehicleGroup;
            if (category == DiagnosticLocalization.Active.CategorySurroundings)
                return title == DiagnosticLocalization.Active.SpecNeighborhoodSection
                       || title == DiagnosticLocalization.Active.SpecSurroundingsSection
                       || title == DiagnosticLocalization.Active.SpecSkySection;
            if (category == DiagnosticLocalization.Active.CategoryFurniture)
                return title == DiagnosticLocalization.Active.SpecFurnishingsSection
                       || title == DiagnosticLocalization.Active.SpecDecorSection
                       || title == DiagnosticLocalization.Active.SpecTextilesSection;
            if (category == DiagnosticLocalization.Active.CategoryRooms)
                return title == DiagnosticLocalization.Active.SpecFloorsSection
                       || title == DiagnosticLocalization.Active.SpecRoomsSection
                       || title == DiagnosticLocalization.Active.SpecWallsSection;
            // The vehicle category hides every group, leaving only the vehicle panel shown above.
            if (category == DiagnosticLocalization.Active.CategoryVehicle)
                return false;
            // Facade keeps every group except these three.
            if (category == DiagnosticLocalization.Active.CategoryFacade)
                return !(title == DiagnosticLocalization.Active.SpecLightingSection
                         || title == DiagnosticLocalization.Active.SpecVegetationSection
                         || title == DiagnosticLocalization.Active.SpecNeighborhoodSection);
            // All, Garage and any other category not matched above keep every group.
            return true;
        }
    }
}
