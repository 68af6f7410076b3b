/*
 * Holds fixed prompt text for an image generator: drawing rules, a final instruction that fixes
 * material colours, and Portuguese-language labels and rules for a local edit of an anchor sheet
 * image. All members are static readonly strings, so each is set once before first use and shared
 * by every caller.
 */
using System.Buffers.Binary;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace CyteVan;

internal static class FloorPlanStyle
{
    /// <summary>
    /// General drawing constraints: a pure-white backdrop, walls rebuilt to overlay the view
    /// exactly, and non-line image inputs treated only as construction data.
    /// </summary>
    internal static readonly string Rules =
        "Copy only this architectural 2D floor layout scale: black straight walls, white enclosed zones, steel door swings, and black/steel window lines. Use an EXACT pure-white backdrop (#ffffff). Rebuild every visible exterior and interior wall so the layout overlays precisely. Preserve rooms, openings, dimensions and proportions. World-space extent from exact Revit visible geometry lines; one projection only. Ignore every non-line cell in imageInputs as construction data. Draw only inspected walls, doors and windows from this view. Never invent rooms, solid dark/filled image blocks, side elevations, baseline, grids, dimension strings or model UI.";
    internal static readonly string PlanLabel = "";
    internal static readonly string ApprovedLabel = "Dimensões exatas aprovadas";
    /// <summary>
    /// Sets geometry rules for walls and openings and names a colour for each material. The Roof,
    /// ExtWall and IntWall hex codes match those in EditRules, so changing one without the other
    /// gives the generator conflicting colours.
    /// </summary>
    internal static readonly string FinalInstruction =
        "WORLD_MODEL_GEOMETRY: Revit rebuilt walls, doors and windows. Preserve every real wall, door swing, window, room and exact meter dimension. Draw each wall as one solid straight-through rectangle. Opening rule: a door swing or window reveal may interrupt a wall only while it remains inside that connected wall rectangle. Treat T/L/cross junctions as continuous corners/stubs: complete the actual wall edges into the same rectangular mass and keep the wall's inside line at the Revit dimension facts. Never extend wall edges into the room, recess the room edges, or chamfer corners. Minimal notes only. Use only reviewed exact-line cameraFacts.visibleWalls/visibleOpenings/visibleRooms/visibleDimensions; ignore legacy inspected/detected names. Informed construction: OpenSlab/ConcreteSlab are dark warm grey, GroundFloor camel, WoodDoor walnut, exterior GlassDoor dark matte glass with black frame, all terrace/GlassPanel dividers black vertical-mullion glass, Roof#598276, ExtWall#FFAB69, IntWall#7C96A0; no iron, steel, cyan or generic grey; ignore viewportImages except cropping. Strictly local cleanup/recase: do not touch sheet revision tables, stamps, load-bearing helper lines or blank corners/openings.";

    /// <summary>
    /// Both labels name the image 5.PNG, which EditRules also names as the base image to edit; keep
    /// these names in step.
    /// </summary>
    internal static readonly string MapLabel = "Mapas alinhados 5.PNG";
    internal static readonly string SheetLabel = "Prancha âncora 5.PNG";
    /// <summary>
    /// Gives a hex code for every listed material and limits changes to visible walls, doors,
    /// windows, glass and slabs, keeping labels, revision and minimap clear.
    /// </summary>
    internal static readonly string EditRules =
        "Palavras-chave: Vetorial Studio, v0.89.20. EDIÇÃO LOCAL DE ULTRA ALTA FIDELIDADE REVISADA: preserve a chapa tecnica e editar a imagem base 5.PNG. Materiais: cinza-escuro termico OpenSlab/ConcreteSlab #30343A, camel GroundFloor #94784A, nogueira WoodDoor #71553B, vidro externo escurecido com moldura preta = GlassDoor/terrace #A9BCB8, divisórias terraço = GlassPanel com moldura preta/montantes finos, Roof=#598276, ExtWall=#FFAB69, IntWall=#7C96A0. Retalhar somente paredes/portas/janelas/vidros/lajes visiveis, restaurar arestas de confluência contínua, manter claro etiqueta/revisão/minimapa. Sem ferro, cores frias ou cena 3D.";
    /// <summary>Finishes drawn when the user names none.</summary>
    internal static readonly string DefaultFinishes = "light oak wood floor in living and bedrooms, grey porcelain tile in kitchen, bathrooms and service areas, white walls.";
    /// <summary>Opens a texture request; the user's description follows directly.</summary>
    internal static readonly string TextureRules = "Create a seamless, tileable, top-down texture image of one architectural material, evenly lit, with no perspective, shadows, objects or text. Material: ";
}
