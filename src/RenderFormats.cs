/*
 * The part of RenderFormats the image client sends: the image sizes it prices, the close-up scenes
 * and style, the fixed ratios, and the text that opens floor-plan renders, floor-plan edits and
 * canvas expansions. The format list itself is in RenderHistory.cs.
 */
namespace CyteVan;

public static partial class RenderFormats
{
    /// <summary>Output sizes, as the imageSize the API takes.</summary>
    public const string Standard = "1K";
    public const string Premium = "2K";
    public const string Ultra = "4K";

    /// <summary>Scenes a close-up can be made of.</summary>
    public const string Interior = "interior";
    public const string Exterior = "exterior";

    /// <summary>The close-up style that keeps the selection as it is.</summary>
    public const string FaithfulStyle = "faithful";

    public const string HorizontalRatio = "4:3";
    public const string VerticalRatio = "3:4";
    public const string Square = "1:1";

    /// <summary>Followed by the finishes to draw.</summary>
    public const string PlanPrefix = "Render this floor plan as a furnished, top-down architectural presentation plan. Finishes: ";
    /// <summary>Followed by the user's extra text.</summary>
    public const string Additional = " Additional: ";
    /// <summary>Followed by the user's edit instruction.</summary>
    public const string PlanEditPrefix = "Edit this crop of the floor plan as asked, keeping walls, openings and scale: ";
    /// <summary>Surround the ratio of an expansion.</summary>
    public const string ExpandPrefix = "Extend this image outward to fill a ";
    public const string ExpandSuffix = " frame: paint the empty padding as a natural continuation of the scene and keep the original area unchanged.";
}
