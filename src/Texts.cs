/*
 * Text shown or written by the preset windows and the sketch pens, plus the keyed texts read
 * through Get. Get looks a key up in Texts.json, which ships inside the assembly as an embedded
 * resource; the named members return their text directly.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace CyteVan
{
    /// <summary>
    /// Holds no state except the lazily loaded keyed table; every other member is a fixed
    /// expression-bodied string, so callers get identical text on every call.
    /// </summary>
    internal static class Texts
    {
        /// <summary>
        /// Stays null until the first Get, which fills it from the embedded resource; after that,
        /// each Get reuses the same dictionary for the life of the process.
        /// </summary>
        private static Dictionary<string, string>? keyed;

        /// <summary>
        /// Returns the text stored under key in the embedded Texts.json, read once on first use.
        /// </summary>
        internal static string Get(string key)
        {
            // The ??= assignment loads only while the field is still null, so the resource is read
            // and parsed once rather than on every lookup.
            keyed ??= Load("CyteVan.Texts.json");
            // The indexer throws KeyNotFoundException when the key is absent, rather than
            // returning null or an empty text; lookups are case-sensitive, because the
            // deserialized dictionary uses the default string comparer.
            return keyed[key];
        }

        /// <summary>Reads an embedded JSON object of keyed texts.</summary>
        internal static Dictionary<string, string> Load(string resource)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)!;
            // Returns a fresh dictionary on each call, so calling Load directly bypasses the cache
            // that Get keeps. Every JSON value must be a string; a number or a nested object makes
            // the deserializer throw. The using declaration disposes the resource stream once this
            // statement returns.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
        }

        // Look of the preset windows: font and the theme resource keys they bind to.
        internal static string FontFamilyName() => "Segoe UI";
        /// <summary>
        /// Names a resource key, not a colour value; the actual brush comes from whatever theme
        /// dictionary defines pSurface.
        /// </summary>
        internal static string BackgroundKey() => "pSurface";
        /// <summary>
        /// Paired with BackgroundKey, so a theme needs to define both pSurface and pText for the
        /// windows to pick up its colours.
        /// </summary>
        internal static string ForegroundKey() => "pText";

        // SavePresetWindow.
        internal static string SavePresetTitle() => "Save preset";
        internal static string NameCaption() => "Name";
        internal static string PartsCaption() => "Include";
        internal static string ScopeCaption() => "Available";
        internal static string ScopeEverywhere() => "In every project";
        internal static string ScopeGroup() => "presetScope";
        /// <summary>
        /// Placed before the project name in the project-only scope option, so a project called
        /// Alpha reads "Only in Alpha" followed by ScopeProjectSuffix.
        /// </summary>
        internal static string ScopeProjectPrefix() => "Only in ";
        internal static string ScopeProjectSuffix() => "";
        internal static string SetAsDefault() => "Use as default";
        internal static string UncheckedPartKey() => "note";
        internal static string SaveButton() => "Save";
        internal static string CancelButton() => "Cancel";
        /// <summary>
        /// Only the wording of the message; the two-character minimum itself is enforced by
        /// whichever window shows it.
        /// </summary>
        internal static string ErrorNameTooShort() => "The name needs at least two characters.";
        internal static string ErrorNameExists() => "A preset with this name already exists.";
        internal static string ErrorNoParts() => "Choose at least one part to include.";

        // ManagePresetsWindow.
        internal static string ManagePresetsTitle() => "Manage presets";
        internal static string CloseButton() => "Close";
        internal static string SaveFailedPrefix() => "Presets could not be saved: ";
        internal static string PresetsCaption() => "Presets";
        internal static string NoPresets() => "No presets saved yet.";
        internal static string DeleteButton() => "Delete";
        internal static string RenameButton() => "Rename";
        /// <summary>
        /// The filled star marks a preset that is currently the default; DefaultOffButton's hollow
        /// star is the same button in its other state.
        /// </summary>
        internal static string DefaultOnButton() => "★ Default";
        internal static string DefaultOffButton() => "☆ Default";
        internal static string DefaultToolTip() => "Apply this preset when a session starts";
        internal static string GlobalScopeLabel() => "All projects";
        internal static string ProjectScopePrefix() => "Project ";
        /// <summary>
        /// A middle dot with a space on each side, used to join the parts of a preset's description
        /// line.
        /// </summary>
        internal static string Separator() => " · ";
        /// <summary>
        /// A .NET custom format string: four-digit year, month, day, then hours on the 24-hour
        /// clock and minutes, with no seconds.
        /// </summary>
        internal static string CreatedDateFormat() => "yyyy-MM-dd HH:mm";
        /// <summary>
        /// Together with ConfirmDeleteSuffix, this wraps the preset name in quotes; a preset named
        /// Kitchen gives: Delete the preset "Kitchen"?
        /// </summary>
        internal static string ConfirmDeletePrefix() => "Delete the preset \"";
        internal static string ConfirmDeleteSuffix() => "\"?";
        internal static string OkButton() => "OK";
        internal static string RenamePresetTitle() => "Rename preset";

        // SketchPen: defaults of a new pen.
        internal static string GuidFormat() => "N";
        internal static string DefaultText() => "";
        /// <summary>
        /// Carries the same hex value as FactoryPen1Color, so a new pen starts out the same red as
        /// the Remove pen.
        /// </summary>
        internal static string DefaultPenColor() => "#E53935";

        // SketchPen.Factory: the ten base pens. The ninth and tenth carry the kinds the sketch
        // window compares with Strings.Pen_KindPeople and Strings.Pen_KindCars.
        internal static string FactoryPen1Id() => "remove";
        /// <summary>
        /// Ids are short lowercase words, kept separate from the display names, so renaming the
        /// shown text leaves the id untouched.
        /// </summary>
        internal static string FactoryPen1Name() => "Remove";
        internal static string FactoryPen1Hint() => "Mark what should disappear";
        /// <summary>
        /// Colours are given as #RRGGBB hex text; each base pen has a different value, which keeps
        /// the marks of different pens apart on a sketch.
        /// </summary>
        internal static string FactoryPen1Color() => "#E53935";
        internal static string FactoryPen1Meaning() => "remove what is marked and fill the area to match its surroundings";
        internal static string FactoryPen2Id() => "add";
        internal static string FactoryPen2Name() => "Add";
        internal static string FactoryPen2Hint() => "Mark where something new goes";
        internal static string FactoryPen2Color() => "#1E88E5";
        internal static string FactoryPen2Meaning() => "add the object described in the notes in the marked area";
        internal static string FactoryPen3Id() => "material";
        internal static string FactoryPen3Name() => "Material";
        internal static string FactoryPen3Hint() => "Mark a surface whose finish changes";
        internal static string FactoryPen3Color() => "#43A047";
        /// <summary>
        /// Material changes the finish of a surface, while the Colour pen's meaning below keeps the
        /// material and changes only its colour; the two texts are worded to stay distinct.
        /// </summary>
        internal static string FactoryPen3Meaning() => "change the material of the marked surface as the notes describe";
        internal static string FactoryPen4Id() => "colour";
        internal static string FactoryPen4Name() => "Colour";
        internal static string FactoryPen4Hint() => "Mark a surface to recolour";
        internal static string FactoryPen4Color() => "#FDD835";
        internal static string FactoryPen4Meaning() => "change only the colour of the marked surface and keep its material";
        internal static string FactoryPen5Id() => "light";
        internal static string FactoryPen5Name() => "Light";
        internal static string FactoryPen5Hint() => "Mark where light is added";
        internal static string FactoryPen5Color() => "#FB8C00";
        /// <summary>
        /// Light and Shade form an opposite pair: one adds or strengthens light, the other darkens
        /// or softens it.
        /// </summary>
        internal static string FactoryPen5Meaning() => "add or strengthen light in the marked area";
        internal static string FactoryPen6Id() => "shade";
        internal static string FactoryPen6Name() => "Shade";
        internal static string FactoryPen6Hint() => "Mark where light is reduced";
        internal static string FactoryPen6Color() => "#5E35B1";
        internal static string FactoryPen6Meaning() => "darken the marked area or soften its light";
        internal static string FactoryPen7Id() => "plants";
        internal static string FactoryPen7Name() => "Plants";
        internal static string FactoryPen7Hint() => "Mark where vegetation goes";
        internal static string FactoryPen7Color() => "#00897B";
        internal static string FactoryPen7Meaning() => "add vegetation in the marked area";
        internal static string FactoryPen8Id() => "keep";
        internal static string FactoryPen8Name() => "Keep";
        internal static string FactoryPen8Hint() => "Mark what must not change";
        internal static string FactoryPen8Color() => "#757575";
        /// <summary>
        /// The Keep pen's meaning asks for no change at all, unlike the other base pens, which each
        /// describe an edit.
        /// </summary>
        internal static string FactoryPen8Meaning() => "keep the marked area exactly as it is";
        internal static string FactoryPen9Id() => "people";
        /// <summary>
        /// The ninth pen's display name sits under this member name instead of FactoryPen9Name; its
        /// text is the capitalised form of its id.
        /// </summary>
        internal static string SharedName1() => "People";
        internal static string FactoryPen9Hint() => "Mark where people appear";
        internal static string FactoryPen9Color() => "#EC407A";
        internal static string FactoryPen9Meaning() => "place people in the marked area";
        /// <summary>
        /// Holds the same text as FactoryPen9Id but is a separate member, so the kind can be
        /// changed without changing the id.
        /// </summary>
        internal static string FactoryPen9Kind() => "people";
        internal static string FactoryPen10Id() => "cars";
        internal static string FactoryPen10Name() => "Cars";
        internal static string FactoryPen10Hint() => "Mark where a car stands";
        internal static string FactoryPen10Color() => "#6D4C41";
        /// <summary>
        /// Of all the base pens, only this meaning speaks of the marked bounds, placing a single
        /// car within them.
        /// </summary>
        internal static string FactoryPen10Meaning() => "place a car inside the marked bounds";
        /// <summary>
        /// Like FactoryPen9Kind, it repeats its pen's id text in a member of its own.
        /// </summary>
        internal static string FactoryPen10Kind() => "cars";

        // SketchPen.Added: the six pens appended after the base ones.
        internal static string AddedPen1Id() => "furniture";
        /// <summary>
        /// The first added pen's name is kept under this member name rather than AddedPen1Name,
        /// following the same pattern as SharedName1.
        /// </summary>
        internal static string SharedName2() => "Furniture";
        internal static string AddedPen1Hint() => "Mark furniture to add or replace";
        internal static string AddedPen1Color() => "#8E24AA";
        internal static string AddedPen1Meaning() => "place or replace furniture in the marked area";
        internal static string AddedPen2Id() => "sky";
        internal static string AddedPen2Name() => "Sky";
        internal static string AddedPen2Hint() => "Mark the sky to change";
        internal static string AddedPen2Color() => "#29B6F6";
        /// <summary>
        /// Refers to the notes, as the Add and Material meanings do, so what the new sky looks like
        /// comes from the user's description.
        /// </summary>
        internal static string AddedPen2Meaning() => "replace the marked sky as the notes describe";
        internal static string AddedPen3Id() => "glass";
        internal static string AddedPen3Name() => "Glass";
        internal static string AddedPen3Hint() => "Mark glazing and reflections";
        internal static string AddedPen3Color() => "#80DEEA";
        /// <summary>
        /// Unlike the Water pen below, this meaning names its result outright: clear glass with
        /// natural reflections.
        /// </summary>
        internal static string AddedPen3Meaning() => "make the marked surface clear glass with natural reflections";
        internal static string AddedPen4Id() => "water";
        internal static string AddedPen4Name() => "Water";
        internal static string AddedPen4Hint() => "Mark water surfaces";
        internal static string AddedPen4Color() => "#0277BD";
        internal static string AddedPen4Meaning() => "show water in the marked area";
        internal static string AddedPen5Id() => "texture";
        internal static string AddedPen5Name() => "Texture";
        internal static string AddedPen5Hint() => "Mark a surface that needs more texture";
        internal static string AddedPen5Color() => "#C0CA33";
        /// <summary>
        /// Texture and Detail both refine a surface; Texture asks for more realistic texture, and
        /// AddedPen6Meaning asks for sharper detail.
        /// </summary>
        internal static string AddedPen5Meaning() => "give the marked surface a more detailed, realistic texture";
        internal static string AddedPen6Id() => "detail";
        internal static string AddedPen6Name() => "Detail";
        internal static string AddedPen6Hint() => "Mark a spot that needs sharper detail";
        internal static string AddedPen6Color() => "#D81B60";
        /// <summary>
        /// The last of the six pens appended after the ten base pens, giving sixteen pen
        /// definitions in total.
        /// </summary>
        internal static string AddedPen6Meaning() => "sharpen and refine the detail in the marked area";
    }
}
