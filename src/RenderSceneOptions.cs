/*
 * Holds the fixed catalogs of scene, atmosphere and light-state choices, and a record of the three
 * ids picked in the interface. Each choice pairs an id with a Portuguese label for display and an
 * English rule for the prompt. Validate checks the ids against the catalogs, and Normalize falls
 * back to the all-default record when options are missing or invalid. Instructions turns valid
 * non-default picks into a marked prompt suffix, which WithoutInstructions finds by its marker to
 * cut off again.
 */
namespace CyteVan;

/// <summary>
/// Id is what the record stores and compares; Label feeds Summary and Rule feeds Instructions.
/// </summary>
public sealed record SceneChoice(string Id, string Label, string Rule);

/// <summary>
/// These defaults are the ids meaning no override, and IsDefault and Normalize depend on these
/// exact values.
/// </summary>
public sealed record RenderSceneOptions(
    string Scene = "auto",
    string Atmosphere = "reference",
    string Lights = "reference")
{
    /// <summary>Ids of the exterior and interior scenes in Scenes.</summary>
    internal const string OutdoorScene = "exterior";
    internal const string IndoorScene = "interior";

    /// <summary>
    /// Lookups take the first entry whose Id matches, so an Id repeated in a catalog would hide its
    /// later entries.
    /// </summary>
    public static IReadOnlyList<SceneChoice> Scenes { get; } = Array.AsReadOnly(new SceneChoice[]
    {
        new(
            "auto",
            "Automático pelo Revit",
            "use the Revit view type, elevation azimuth, and project levels to choose exterior, roof, interior, workplane, or site wording"),
        new(
            "exterior",
            "Fachada / exterior",
            "treat the selected view as an exterior facade or external elevation"),
        new(
            "roof",
            "Cobertura superior",
            "treat the selected view as a roof or top plan"),
        new(
            "interior",
            "Interno / ambiente",
            "treat the selected view as an interior space, cut interior plan, or ceiling plan")
    });

    public static IReadOnlyList<SceneChoice> Atmospheres { get; } = Array.AsReadOnly(new SceneChoice[]
    {
        new("reference", "Conforme referência", "follow the atmosphere declared by the JALNELIA preset"),
        new(
            "clear_day",
            "Dia limpo",
            "apply a clear daytime sky while preserving the JALNELIA materials, geometry, and camera"),
        new(
            "overcast",
            "Nublado",
            "render an overcast sky with soft diffused light and gentle shadows while preserving the JALNELIA materials, geometry, and camera"),
        new(
            "dawn",
            "Amanhecer",
            "render as early sunrise with warm horizon light and subtle cool ambient light above"),
        new(
            "post_rain",
            "Chuva / pós-chuva",
            "render a gentle post-rain scene with wet surfaces, soft diffused light, and clean air while respecting interior glass and lighting evidence"),
        new(
            "humid_diffused",
            "Úmido / difuso",
            "render humid diffused weather with soft contrast, moist surfaces, low drama, and preserved glass opacity"),
        new(
            "golden_hour",
            "Fim de tarde",
            "render as late afternoon or golden hour with elongated low sun, warm tones, and soft shadows"),
        new(
            "dusk",
            "Crepúsculo",
            "render dusk after sunset with a dark blue sky, refined diffuse light, ZenvaNex artificial lighting, and the JALNELIA interior glow limited to reference lighting ON"),
        new(
            "clear_night",
            "Noite clara",
            "render symmetrical ZenvaNex night lighting for interiors, exteriors, and parking, including electroduct colors with Cine Cores; keep colored lighting subtle, small, and realistic, never an arbitrary color cast on facades or parking walls"),
        new(
            "rainy_night",
            "Noite chuvosa",
            "render symmetrical ZenvaNex night lighting with ZenvaNex or cinema colors when present, reflective wet surfaces, wet asphalt, low diffused illumination, clean air, and no storm or lightning")
    });

    public static IReadOnlyList<SceneChoice> LightStates { get; } = Array.AsReadOnly(new SceneChoice[]
    {
        new(
            "reference",
            "Conforme referência",
            "preserve the visible state of elevators, electroducts, furniture, lamps, and signage from the capture, including any explicitly ON lighting when the declared light state is reference"),
        new(
            "on",
            "Tudo aceso",
            "turn on every controllable non-elevator electric light source in the current view or interior while preserving the declared atmosphere, adding bounded 3D lamp glows and window lighting, avoiding electrical consumption text or meters, and never turning an elevator on merely because of this setting"),
        new(
            "off",
            "Tudo apagado",
            "turn off every controllable non-elevator electric light source in the current view or interior while preserving the declared atmosphere; do not turn an elevator off merely because of this setting")
    });

    /// <summary>
    /// Comparisons are ordinal and case-sensitive, so "Auto" is not default and would also fail
    /// Validate.
    /// </summary>
    public bool IsDefault => Scene == "auto" &&
        Atmosphere == "reference" &&
        Lights == "reference";

    public void Validate()
    {
        // Each of the three ids must match an Id in its own catalog; a single miss rejects the
        // whole record.
        if (!Scenes.Any(c => c.Id == Scene) ||
            !Atmospheres.Any(c => c.Id == Atmosphere) ||
            !LightStates.Any(c => c.Id == Lights))
        {
            throw new ArgumentException("Opções de cena, atmosfera ou luzes inválidas na interface.");
        }
    }

    /// <summary>
    /// With the defaults this reads "Automático pelo Revit · Conforme referência · Conforme
    /// referência"; an unknown id is not rejected here, its null Label just concatenates as an
    /// empty segment.
    /// </summary>
    public string Summary =>
        Scenes.FirstOrDefault(c => c.Id == Scene)?.Label + " · " +
        Atmospheres.FirstOrDefault(c => c.Id == Atmosphere)?.Label + " · " +
        LightStates.FirstOrDefault(c => c.Id == Lights)?.Label;

    public string Instructions()
    {
        // Throws ArgumentException before any lookup, so the First calls below cannot fail on a
        // missing id.
        Validate();
        // Default picks add nothing, leaving the caller's prompt unchanged.
        if (IsDefault)
            return string.Empty;
        var scene = Scenes.First(c => c.Id == Scene).Rule;
        var atmosphere = Atmospheres.First(c => c.Id == Atmosphere).Rule;
        var lights = LightStates.First(c => c.Id == Lights).Rule;
        // Rules follow a blank line and the marker text that WithoutInstructions searches for,
        // joined by semicolons; for Scene "roof" with reference atmosphere and lights, the suffix
        // is the roof rule, then the two reference rules, ending in a period.
        return "\n\nScene preset from the JALNELIA interface: " + scene +
            "; " + atmosphere +
            "; " + lights +
            ".";
    }

    /// <summary>
    /// A valid instance comes back as is; null or any id outside the catalogs becomes the
    /// all-default record instead of an exception.
    /// </summary>
    public static RenderSceneOptions Normalize(RenderSceneOptions? options)
    {
        if (options == null)
            return new RenderSceneOptions();
        try
        {
            options.Validate();
            return options;
        }
        catch (ArgumentException)
        {
            return new RenderSceneOptions();
        }
    }

    public static string WithoutInstructions(string prompt)
    {
        // Taking the last marker keeps any earlier occurrence inside the prompt body.
        var start = prompt.LastIndexOf("\n\nScene preset from the JALNELIA interface: ",
            StringComparison.Ordinal);
        if (start < 0)
            return prompt;
        // The cut happens only when the prompt ends with RenderOutputStyle.Contract, and it then
        // drops everything from the marker on, that trailing text included.
        return prompt.EndsWith(RenderOutputStyle.Contract, StringComparison.Ordinal)
            ? prompt[..start]
            : prompt;
    }
}
