/*
 * The rest of PhotographicStyle: the separators that join its rules and end the prose made from
 * list blocks, where its realism rule starts, and the role its texts are sent under.
 */
namespace CyteVan;

public static partial class PhotographicStyle
{
    /// <summary>Ends one rule (or one list block) before the next.</summary>
    public const string Period = "\n";
    /// <summary>A paragraph break, kept as it is when a list block ends with one.</summary>
    public const string MultiplePeriods = "\n\n";
    /// <summary>Ends the last rule, or a list block that ends the text.</summary>
    public const string Sentence = "\n";
    /// <summary>Joins the items of a list block turned into prose.</summary>
    public const string Space = " ";
    /// <summary>Where the realism rule starts inside RealCameraRule.</summary>
    public const string RealismStart = "Mantenha uma cena com APENAS energia de luz plausível";
    /// <summary>Role of the user's message in a Gemini request.</summary>
    public const string UserRole = "user";
}
