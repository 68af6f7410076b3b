/*
 * Paints user-picked model faces with a tile's texture or flat colour across Revit's
 * external-event boundary. Paint stores one request, raises the event and returns a task. Revit
 * later calls Execute in API context, which checks the document, lets the user pick faces, finds
 * or builds a named material and paints each face in one transaction. The caller learns the
 * outcome only through that task: a summary message, cancellation, or an exception prefixed with
 * the failing step. Only one request may be pending, and Execute clears it when it finishes.
 */
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Visual;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using CyteVan;

namespace CyteVan;

/// <summary>Associa a textura ao material de Texturas do projeto e a pinta em faces selecionadas.</summary>
internal sealed class TexturePainter : ITexturePainter, IExternalEventHandler, IDisposable
{
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint handle);

    private readonly Document document;
    private readonly ExternalEvent externalEvent;
    /// <summary>
    /// Non-null while a request is in flight; in that state further Paint calls throw.
    /// </summary>
    private TaskCompletionSource<string>? waiting;
    private Action? beginSelection;
    private (string Project, TextureWorkspace.Tile Tile, string Path) request;

    public TexturePainter(Document doc)
    {
        document = doc;
        externalEvent = ExternalEvent.Create(this);
    }

    public Task<string> Paint(string project, TextureWorkspace.Tile tile, string path, Action onBeginSelection)
    {
        if (waiting is not null) throw new InvalidOperationException("Aguarde a aplicação atual terminar no Revit.");
        // Continuations run asynchronously, so code awaiting the task does not run inline inside
        // Revit's Execute call.
        var finished = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        waiting = finished;
        beginSelection = onBeginSelection;
        request = (project, tile, path);
        try
        {
            // A rejected or throwing raise clears the pending state, so a later Paint can try
            // again.
            if (externalEvent.Raise() is not ExternalEventRequest.Accepted)
                throw new InvalidOperationException("O Revit recusou aplicar a textura. Feche outros diálogos e tente novamente.");
        }
        catch
        {
            waiting = null;
            beginSelection = null;
            throw;
        }
        return finished.Task;
    }

    public void Execute(UIApplication ui)
    {
        var finished = waiting;
        if (finished is null) return;
        // Names the phase in progress and prefixes any error message; for example, a bad cast
        // inside the edit scope is reported under the appearance-applying phase.
        var step = "preparar o pincel";
        try
        {
            // Refuses the request if the active document is not this painter's document, or if its
            // project key no longer matches the one given to Paint.
            if (ui.ActiveUIDocument is not { } active || !document.IsValidObject || !document.Equals(active.Document) ||
                GeminiProjectStore.KeyFromModel(document.PathName, document.Title, document.ProjectInformation?.UniqueId ?? document.Title) != request.Project)
                throw new InvalidOperationException("O projeto selecionado mudou antes de aplicar a textura.");
            step = KindKey.Seleção;
            beginSelection?.Invoke();
            SetForegroundWindow(ui.MainWindowHandle);
            // Grouping by stable representation means picking the same face twice paints and
            // counts it once; an empty pick is treated as a cancel.
            var references = active.Selection
                .PickObjects(ObjectType.Face, "As faces escolhidas serão pintadas (Esc cancela)")
                .GroupBy(pick => pick.ConvertToStableRepresentation(document))
                .Select(group => group.First())
                .ToArray();
            if (references.Length == 0) { finished.TrySetCanceled(); return; }
            if (references.Any(pick => document.GetElement(pick.ElementId) is RevitLinkInstance))
                throw new InvalidOperationException("Faces de modelos vinculados não podem receber a textura de forma durável; copie o elemento para o projeto ou pinte o modelo vinculado.");
            step = "preparar a transação";
            // If anything below throws before Commit, disposing the started transaction rolls back
            // every change, including a new material and appearance.
            using var transaction = new Transaction(document, "BraveRex - aplicar textura");
            if (transaction.Start() is not TransactionStatus.Started)
                throw new InvalidOperationException("An active Revit transaction prevented texture painting.");
            var tile = request.Tile;
            // The same tile settings give the same material name, so a repeat paint reuses the
            // material found below. Example: Id a7, Width 60, Height 30.5 and Rotation 0 give
            // "-a7-60-30.5-0" after the fixed prefix, with invariant decimal points.
            var paintId = FormattableString.Invariant($"mrv3-{tile.Id}-{tile.Width:0.###}-{tile.Height:0.###}-{tile.Rotation:0.###}");
            // Keeps only letters, digits and spaces, then the first 55 of them; "Brick #2 (red)"
            // becomes "Brick 2 red".
            var typedName = new string(tile.Name.Where(c => char.IsLetterOrDigit(c) || c == ' ').Take(55).ToArray());
            var name = $"{typedName} - {paintId}";
            var material = new FilteredElementCollector(document).OfClass(typeof(Material)).Cast<Material>().FirstOrDefault(m => m.Name == name);
            DisplayStyle priorDisplayStyle;
            string applied;
            if (material is null)
            {
                step = "criar a aparência";
                // The "N" GUID format, 32 hex digits, makes each appearance name unique.
                var materialName = $"BraveRex · {Guid.NewGuid():N}";
                // Duplicates an existing project appearance that has a generic diffuse property;
                // otherwise NewAsset starts from a library template.
                var managed = new FilteredElementCollector(document).OfClass(typeof(AppearanceAssetElement))
                    .Cast<AppearanceAssetElement>().FirstOrDefault(a => a.GetRenderingAsset().FindByName(Generic.GenericDiffuse) is not null);
                var asset = managed is not null ? managed.Duplicate(materialName) : NewAsset(ui, materialName);

                step = "aplicar a aparência";
                using (var editScope = new AppearanceAssetEditScope(document))
                {
                    var renderingAsset = editScope.Start(asset.Id);
                    // Forces full opacity when the property is writable, so a transparent source
                    // appearance does not carry over.
                    if (renderingAsset.FindByName(Generic.GenericTransparency) is AssetPropertyDouble opacity && !opacity.IsReadOnly) opacity.Value = 0.0;
                    var diffuse = renderingAsset.FindByName(Generic.GenericDiffuse);
                    // Drops any asset already connected to diffuse, so the duplicate does not keep
                    // the source's texture.
                    if (diffuse.GetSingleConnectedAsset() is not null) diffuse.RemoveConnectedAsset();
                    if (tile.PaintHex is { } colorHex)
                    {
                        // Expects "#RRGGBB": "#1A2B3C" gives red 26, green 43 and blue 60.
                        var red = Convert.ToByte(colorHex.Substring(1, 2), 16);
                        var green = Convert.ToByte(colorHex.Substring(3, 2), 16);
                        var blue = Convert.ToByte(colorHex.Substring(5, 2), 16);
                        ((AssetPropertyDoubleArray4d)diffuse).SetValueAsColor(new Autodesk.Revit.DB.Color(red, green, blue));
                    }
                    else
                    {
                        diffuse.AddConnectedAsset("UnifiedBitmapSchema");
                        var bitmap = diffuse.GetSingleConnectedAsset();
                        ((AssetPropertyString)bitmap.FindByName(UnifiedBitmap.UnifiedbitmapBitmap)).Value = request.Path;
                        // Unlocking the scale lets width and height be set independently; tile
                        // sizes are in centimetres.
                        if (bitmap.FindByName(UnifiedBitmap.TextureScaleLock) is AssetPropertyBoolean lockProperty) lockProperty.Value = false;
                        SetSize(bitmap, UnifiedBitmap.TextureRealWorldScaleX, tile.Width);
                        SetSize(bitmap, UnifiedBitmap.TextureRealWorldScaleY, tile.Height);
                        ((AssetPropertyDouble)bitmap.FindByName(UnifiedBitmap.TextureWAngle)).Value = tile.Rotation;
                    }
                    editScope.Commit(true);
                }

                material = (Material)document.GetElement(Material.Create(document, name));
                material.AppearanceAssetId = asset.Id;
                material.UseRenderAppearanceForShading = true;
                if (tile.PaintHex is { } assignedColor)
                {
                    // Flat colours are shaded with material.Color instead of the render
                    // appearance.
                    material.UseRenderAppearanceForShading = false;
                    var red = Convert.ToByte(assignedColor.Substring(1, 2), 16);
                    var green = Convert.ToByte(assignedColor.Substring(3, 2), 16);
                    var blue = Convert.ToByte(assignedColor.Substring(5, 2), 16);
                    material.Color = new Autodesk.Revit.DB.Color(red, green, blue);
                }
            }
            step = "regenerar o modelo";
            document.Regenerate();
            foreach (var reference in references)
            {
                var painted = document.GetElement(reference.ElementId) as Element;
                if (painted?.GetGeometryObjectFromReference(reference) is not Face face)
                    throw new InvalidOperationException("Não foi possível acessar a face escolhida.");
                document.Paint(painted!.Id, face, material.Id);
                // Each face is read back; a mismatch throws, and the whole transaction rolls back.
                if (document.GetPaintedMaterial(painted.Id, face) != material.Id)
                    throw new InvalidOperationException("O Revit não confirmou a aplicação na pintura-alvo.");
            }
            if (transaction.Commit() is not TransactionStatus.Committed)
                throw new InvalidOperationException("O Revit não confirmou a alteração na pintura-alvo.");
            priorDisplayStyle = active.ActiveView.DisplayStyle;
            active.RefreshActiveView();
            {
                // Chooses the summary label by whether the active view uses a realistic style; one
                // of those styles is matched by its name string.
                var realistic = priorDisplayStyle is DisplayStyle.Realistic or DisplayStyle.RealisticWithEdges ||
                    priorDisplayStyle.ToString() == KindKey.RealisticWithToneMapping;
                applied = realistic ? SurfaceProjectLabels.TextureAppliedRealistic : SurfaceProjectLabels.TextureAppliedSignaled;
                // Example: a tile named Brick on 3 distinct faces reports 3 with the plural face
                // label.
                finished.TrySetResult($"{tile.Name} aplicado em {references.Length} {(references.Length == 1 ? KindKey.Face : KindKey.Faces)} · {applied}");
            }
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException) { finished.TrySetCanceled(); }
        catch (Exception ex) { finished.TrySetException(new InvalidOperationException(step + ": " + ex.Message, ex)); }
        finally { waiting = null; beginSelection = null; }
    }

    private AppearanceAssetElement NewAsset(UIApplication ui, string materialName)
    {
        // Sem aparência reutilizável no projeto, parte de um template de aparência do Revit com cor difusa.
        var template = ui.Application.GetAssets(AssetType.Appearance)
            .FirstOrDefault(a => a.FindByName(Generic.GenericDiffuse) is not null);
        // Uses the first library appearance with a generic diffuse property; if there is none,
        // painting aborts with an error.
        return template is null
            ? throw new InvalidOperationException("O Revit não abriu o template base da aparência pintada.")
            : AppearanceAssetElement.Create(document, materialName, template);
    }

    private static void SetSize(Asset asset, string property, double cm)
    {
        var distance = (AssetPropertyDistance)asset.FindByName(property);
        // Example: 60 cm written into a property stored in feet becomes about 1.9685.
        distance.Value = UnitUtils.Convert(cm, UnitTypeId.Centimeters, distance.GetUnitTypeId());
    }

    public string GetName() => KindKey.Texture;

    public void Dispose()
    {
        // Disposal cancels any waiting caller before the event is released.
        waiting?.TrySetCanceled();
        waiting = null;
        externalEvent.Dispose();
    }
}
