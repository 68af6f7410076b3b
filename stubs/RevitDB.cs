// Stand-in of the Revit database API (the host program can't be had here), for compiling and testing the add-in.
// It holds only what the add-in calls: plain data, no drawing, geometry or regeneration, and rollback undoes nothing.
using System.Collections;
using Autodesk.Revit.DB.Visual;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }
    [AttributeUsage(AttributeTargets.Class)] public sealed class TransactionAttribute(TransactionMode mode) : Attribute { public TransactionMode Mode { get; } = mode; }
}

namespace Autodesk.Revit.Exceptions
{
    public class OperationCanceledException(string message = "The operation was cancelled.") : Exception(message);
}

namespace Autodesk.Revit.ApplicationServices
{
    using Autodesk.Revit.DB; using Autodesk.Revit.DB.Events;
    public class Application
    {
        public List<string> JournalComments { get; } = new();
        public List<Asset> Library { get; } = new();
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged;
        /// <summary>
        /// Revit offers no public way to raise DocumentChanged from outside; here a test calls this
        /// to run the subscribed handlers itself.
        /// </summary>
        public void RaiseDocumentChanged(DocumentChangedEventArgs args) => DocumentChanged?.Invoke(this, args);
        /// <summary>
        /// The timeStamp argument is ignored and the comment only goes into JournalComments, unlike
        /// Revit, which writes it to the session journal file.
        /// </summary>
        public void WriteJournalComment(string comment, bool timeStamp) => JournalComments.Add(comment);
        public IList<Asset> GetAssets(AssetType type) => Library.Where(a => a.AssetType == type).ToList();
    }
    public class ControlledApplication(Application application)
    {
        public event EventHandler<DocumentChangedEventArgs> DocumentChanged { add => application.DocumentChanged += value; remove => application.DocumentChanged -= value; }
    }
}

namespace Autodesk.Revit.DB
{
    // Enum values are this stand-in's own; negative so they never meet ids the document hands out.
    public enum BuiltInCategory { OST_Walls = -2001000, OST_Columns, OST_StructuralColumns, OST_Floors, OST_Doors, OST_Windows, OST_Rooms, OST_Furniture, OST_FurnitureSystems, OST_Casework, OST_GenericModel, OST_Planting, OST_Parking, OST_Topography, OST_Roads }
    public enum BuiltInParameter { ROOM_NAME, ROOM_NUMBER, HOST_AREA_COMPUTED }
    public enum CategoryType { Model, Annotation }
    public enum TransactionStatus { Uninitialized, Started, RolledBack, Committed }
    public enum ViewDuplicateOption { Duplicate }
    public enum ViewDetailLevel { Coarse, Medium, Fine }
    public enum DisplayStyle { Undefined, Realistic, RealisticWithEdges }
    public enum MaterialFunctionAssignment { None, Structure, Finish1, Finish2 }

    public sealed class ElementId(long value) : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new(-1L);
        public ElementId(BuiltInCategory category) : this((long)category) { }
        public long Value { get; } = value;
        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString();
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public class XYZ(double x, double y, double z)
    {
        public double X { get; } = x; public double Y { get; } = y; public double Z { get; } = z;
        public bool IsAlmostEqualTo(XYZ other) => Math.Abs(X - other.X) < 1e-9 && Math.Abs(Y - other.Y) < 1e-9 && Math.Abs(Z - other.Z) < 1e-9;
    }

    public class Transform : IDisposable
    {
        public static Transform Identity => new();
        public XYZ Origin { get; set; } = new(0, 0, 0);
        public XYZ BasisX { get; set; } = new(1, 0, 0);
        public XYZ BasisY { get; set; } = new(0, 1, 0);
        public XYZ BasisZ { get; set; } = new(0, 0, 1);
        public bool AlmostEqual(Transform other) => Origin.IsAlmostEqualTo(other.Origin) && BasisX.IsAlmostEqualTo(other.BasisX) && BasisY.IsAlmostEqualTo(other.BasisY) && BasisZ.IsAlmostEqualTo(other.BasisZ);
        public void Dispose() { }
    }

    public class BoundingBoxXYZ : IDisposable
    {
        public XYZ Min { get; set; } = new(0, 0, 0);
        public XYZ Max { get; set; } = new(0, 0, 0);
        public Transform Transform { get; set; } = Transform.Identity;
        public void Dispose() { }
    }

    public class Color(byte red, byte green, byte blue) { public byte Red { get; } = red; public byte Green { get; } = green; public byte Blue { get; } = blue; }

    public class ForgeTypeId(string typeId, double perInternalUnit) { public string TypeId { get; } = typeId; internal double PerInternal { get; } = perInternalUnit; }
    // Internal units are feet and square feet.
    public static class UnitTypeId { public static ForgeTypeId Centimeters { get; } = new("centimeters", 30.48); public static ForgeTypeId SquareMeters { get; } = new("squareMeters", 0.09290304); }
    public static class UnitUtils
    {
        public static double ConvertFromInternalUnits(double value, ForgeTypeId unit) => value * unit.PerInternal;
        public static double Convert(double value, ForgeTypeId from, ForgeTypeId to) => value / from.PerInternal * to.PerInternal;
    }

    public class Document
    {
        readonly List<Element> elements = new();
        readonly Dictionary<(ElementId, Face), ElementId> painted = new();
        long nextId = 1;
        internal int OpenTransactions;
        public string Title { get; set; } = "";
        public string PathName { get; set; } = "";
        public ProjectInfo ProjectInformation { get; set; }
        public View ActiveView { get; set; }
        public Settings Settings { get; } = new();
        /// <summary>
        /// Nothing in this stub ever turns IsValidObject false, unlike Revit, where a document
        /// stops being valid once it is closed; a test sets it by hand.
        /// </summary>
        public bool IsValidObject { get; set; } = true;
        public bool IsReadOnly { get; set; }
        public bool IsModifiable => OpenTransactions > 0;
        internal IEnumerable<Element> Elements => elements;
        // Adds an element to the document, giving it a new id and, if it has none, a unique id.
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(nextId++); element.Document = this; element.UniqueId ??= Guid.NewGuid().ToString();
            elements.Add(element); return element;
        }
        public Element GetElement(ElementId id) => elements.FirstOrDefault(e => e.Id == id);
        public Element GetElement(string uniqueId) => elements.FirstOrDefault(e => e.UniqueId == uniqueId);
        public void Regenerate() { }
        // Room bounds aren't modelled, so no point is found in a room.
        public Architecture.Room GetRoomAtPoint(XYZ point) => null;
        /// <summary>
        /// Painting and every other change in this stub, such as Material.Create,
        /// AppearanceAssetElement.Create or View.Duplicate, works with no transaction open, unlike
        /// Revit, which throws when a document is modified outside a transaction.
        /// </summary>
        public void Paint(ElementId elementId, Face face, ElementId materialId) => painted[(elementId, face)] = materialId;
        public ElementId GetPaintedMaterial(ElementId elementId, Face face) => painted.TryGetValue((elementId, face), out var id) ? id : ElementId.InvalidElementId;
        internal ICollection<ElementId> PaintedMaterials(ElementId elementId) => painted.Where(p => p.Key.Item1 == elementId).Select(p => p.Value).Distinct().ToList();
        // Set by a test to draw a view as PNG bytes; with none set nothing can be drawn.
        public Func<View, byte[]> Renderer { get; set; }
        // Writes one PNG per exported view, named after the given path and the view.
        public void ExportImage(ImageExportOptions options)
        {
            var views = options.ExportRange == ExportRange.VisibleRegionOfCurrentView ? new List<View> { ActiveView } : options.GetViewsAndSheets().Select(id => (View)GetElement(id)).ToList();
            foreach (var view in views)
                System.IO.File.WriteAllBytes($"{options.FilePath} - {view.Id}.png", Renderer?.Invoke(view) ?? throw new NotSupportedException("Nothing draws here."));
        }
    }

    public enum ExportRange { VisibleRegionOfCurrentView, SetOfViews }
    public enum ZoomFitType { FitToPage, Zoom }
    public enum FitDirectionType { Horizontal, Vertical }
    public enum ImageResolution { DPI_72, DPI_150, DPI_300, DPI_600 }
    public enum ImageFileType { BMP, JPEGLossless, PNG, TIFF }
    public class ImageExportOptions
    {
        List<ElementId> views = new();
        public ExportRange ExportRange { get; set; }
        public string FilePath { get; set; } = "";
        public ZoomFitType ZoomType { get; set; }
        public FitDirectionType FitDirection { get; set; }
        public int PixelSize { get; set; }
        public ImageResolution ImageResolution { get; set; }
        public ImageFileType HLRandWFViewsFileType { get; set; }
        public ImageFileType ShadowViewsFileType { get; set; }
        public void SetViewsAndSheets(IList<ElementId> viewIds) => views = viewIds.ToList();
        public IList<ElementId> GetViewsAndSheets() => views.ToList();
    }

    public class Settings { public Categories Categories { get; } = new(); }
    public class Categories : List<Category> { }
    public class Category(BuiltInCategory category, CategoryType type) { public ElementId Id { get; } = new(category); public CategoryType CategoryType { get; } = type; }

    public class Parameter(object value) { public string AsString() => value as string; public double AsDouble() => value is double d ? d : 0; }

    public class GeometryObject { public int Id { get; init; } }
    public class Face : GeometryObject { }

    public class Reference(Element element, GeometryObject geometry = null)
    {
        public ElementId ElementId { get; } = element.Id;
        internal GeometryObject Geometry { get; } = geometry;
        public string ConvertToStableRepresentation(Document document) => $"{document.GetElement(ElementId)?.UniqueId}:{Geometry?.Id}";
    }

    public class Element
    {
        readonly Dictionary<BuiltInParameter, Parameter> parameters = new();
        ElementId typeId = ElementId.InvalidElementId;
        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public string UniqueId { get; set; }
        public Document Document { get; internal set; }
        public virtual string Name { get; set; } = "";
        public Category Category { get; set; }
        public Location Location { get; set; }
        public ElementId GetTypeId() => typeId;
        public void ChangeTypeId(ElementId id) => typeId = id;
        public Parameter get_Parameter(BuiltInParameter parameter) => parameters.GetValueOrDefault(parameter);
        public void SetParameter(BuiltInParameter parameter, object value) => parameters[parameter] = new Parameter(value);
        public GeometryObject GetGeometryObjectFromReference(Reference reference) => reference.ElementId == Id ? reference.Geometry : null;
        // Layer materials aren't modelled: only paint materials are returned.
        public ICollection<ElementId> GetMaterialIds(bool returnPaintMaterials) => returnPaintMaterials && Document is not null ? Document.PaintedMaterials(Id) : new List<ElementId>();
    }

    public class Location { }
    public class LocationPoint(XYZ point) : Location { public XYZ Point { get; } = point; }
    public class ElementType : Element { }
    public class ProjectInfo : Element { }
    public class RevitLinkInstance : Element { }
    public class FamilySymbol : ElementType { public string FamilyName { get; set; } = ""; }
    public class FamilyInstance : Element { public FamilySymbol Symbol { get; set; } public Architecture.Room Room { get; set; } }

    public class CompoundStructureLayer(double width, MaterialFunctionAssignment function, ElementId materialId)
    {
        public double Width { get; } = width; public MaterialFunctionAssignment Function { get; } = function; public ElementId MaterialId { get; } = materialId;
    }
    public class CompoundStructure(IList<CompoundStructureLayer> layers) { public IList<CompoundStructureLayer> GetLayers() => layers.ToList(); }
    public class HostObjAttributes : ElementType
    {
        CompoundStructure structure;
        public CompoundStructure GetCompoundStructure() => structure;
        public void SetCompoundStructure(CompoundStructure value) => structure = value;
    }

    public class FillPattern { public bool IsSolidFill { get; set; } }
    public class FillPatternElement : Element { public FillPattern Pattern { get; set; } = new(); public FillPattern GetFillPattern() => Pattern; }

    public class Material : Element
    {
        public ElementId AppearanceAssetId { get; set; } = ElementId.InvalidElementId;
        public bool UseRenderAppearanceForShading { get; set; }
        public Color Color { get; set; } = new(127, 127, 127);
        /// <summary>
        /// Any name is taken here, even one another material already has, unlike Revit, where
        /// Material.Create throws an ArgumentException for a name that is not unique.
        /// </summary>
        public static ElementId Create(Document document, string name) => document.Add(new Material { Name = name }).Id;
    }

    public class AppearanceAssetElement : Element
    {
        Asset asset;
        public Asset GetRenderingAsset() => asset;
        /// <summary>
        /// A duplicate name is accepted here, and Duplicate passes the name straight on, unlike
        /// Revit, which requires the name of a new appearance asset element to be unique.
        /// </summary>
        public static AppearanceAssetElement Create(Document document, string name, Asset asset) => document.Add(new AppearanceAssetElement { Name = name, asset = asset.Copy() });
        public AppearanceAssetElement Duplicate(string name) => Create(Document, name, asset);
    }

    // Drawing isn't modelled: the settings are accepted and kept nowhere.
    public class OverrideGraphicSettings
    {
        public OverrideGraphicSettings SetProjectionLineColor(Color color) => this;
        public OverrideGraphicSettings SetCutLineColor(Color color) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternVisible(bool visible) => this;
        public OverrideGraphicSettings SetSurfaceBackgroundPatternVisible(bool visible) => this;
        public OverrideGraphicSettings SetCutForegroundPatternVisible(bool visible) => this;
        public OverrideGraphicSettings SetCutBackgroundPatternVisible(bool visible) => this;
        public OverrideGraphicSettings SetSurfaceTransparency(int transparency) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternId(ElementId id) => this;
        public OverrideGraphicSettings SetSurfaceForegroundPatternColor(Color color) => this;
        public OverrideGraphicSettings SetCutForegroundPatternId(ElementId id) => this;
        public OverrideGraphicSettings SetCutForegroundPatternColor(Color color) => this;
    }

    public class View : Element
    {
        BoundingBoxXYZ cropBox;
        public bool IsTemplate { get; set; }
        public ElementId ViewTemplateId { get; set; } = ElementId.InvalidElementId;
        public BoundingBoxXYZ CropBox { get => Copy(cropBox); set => cropBox = Copy(value); }
        public bool CropBoxActive { get; set; }
        public bool CropBoxVisible { get; set; }
        public DisplayStyle DisplayStyle { get; set; }
        public ViewDetailLevel DetailLevel { get; set; }
        static BoundingBoxXYZ Copy(BoundingBoxXYZ b) => b is null ? null : new() { Min = b.Min, Max = b.Max, Transform = b.Transform };
        public bool CanViewBeDuplicated(ViewDuplicateOption option) => !IsTemplate;
        // The copy is added to the document as a new element with the same settings.
        public ElementId Duplicate(ViewDuplicateOption option) { var copy = (View)MemberwiseClone(); copy.UniqueId = null; return Document.Add(copy).Id; }
        /// <summary>
        /// Every category counts as overridable here, unlike Revit, which returns false for
        /// categories whose graphics the view cannot override.
        /// </summary>
        public bool IsCategoryOverridable(ElementId categoryId) => true;
        public void SetCategoryOverrides(ElementId categoryId, OverrideGraphicSettings settings) { }
        public void SetElementOverrides(ElementId elementId, OverrideGraphicSettings settings) { }
        /// <summary>
        /// Every category counts as hideable and SetCategoryHidden keeps nothing, unlike Revit,
        /// which refuses some categories and hides the ones it accepts.
        /// </summary>
        public bool CanCategoryBeHidden(ElementId categoryId) => true;
        public void SetCategoryHidden(ElementId categoryId, bool hide) { }
    }

    public class ViewOrientation3D(XYZ eyePosition, XYZ upDirection, XYZ forwardDirection) : IDisposable
    {
        public XYZ EyePosition { get; } = eyePosition; public XYZ UpDirection { get; } = upDirection; public XYZ ForwardDirection { get; } = forwardDirection;
        public void Dispose() { }
    }
    public class View3D : View
    {
        ViewOrientation3D orientation = new(new(0, 0, 0), new(0, 0, 1), new(0, 1, 0));
        public bool IsPerspective { get; set; }
        public ViewOrientation3D GetOrientation() => new(orientation.EyePosition, orientation.UpDirection, orientation.ForwardDirection);
        public void SetOrientation(ViewOrientation3D value) => orientation = value;
    }
    public class ViewPlan : View { }

    public abstract class ElementFilter : IDisposable { public abstract bool PassesFilter(Element element); public void Dispose() { } }
    public class ElementClassFilter(Type type) : ElementFilter { public override bool PassesFilter(Element element) => type.IsInstanceOfType(element); }
    public class ElementMulticategoryFilter(ICollection<ElementId> categoryIds) : ElementFilter { public override bool PassesFilter(Element element) => element.Category is { } c && categoryIds.Contains(c.Id); }

    // Visibility isn't modelled, so a collector on a view sees every element of the document.
    public class FilteredElementCollector : IEnumerable<Element>, IDisposable
    {
        IEnumerable<Element> items;
        public FilteredElementCollector(Document document) => items = document.Elements;
        public FilteredElementCollector(Document document, ElementId viewId) : this(document) { if (document.GetElement(viewId) is not View) throw new ArgumentException("viewId is not a view of the document."); }
        FilteredElementCollector Keep(Func<Element, bool> test) { items = items.Where(test); return this; }
        public FilteredElementCollector OfClass(Type type) => Keep(type.IsInstanceOfType);
        public FilteredElementCollector OfCategory(BuiltInCategory category) => Keep(e => e.Category?.Id == new ElementId(category));
        public FilteredElementCollector WhereElementIsNotElementType() => Keep(e => e is not ElementType);
        public FilteredElementCollector WherePasses(ElementFilter filter) => Keep(filter.PassesFilter);
        public IList<Element> ToElements() => items.ToList();
        public int GetElementCount() => items.Count();
        public IEnumerator<Element> GetEnumerator() => items.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public abstract class TransactionBase(Document document) : IDisposable
    {
        protected Document Doc { get; } = document;
        TransactionStatus status;
        public TransactionStatus GetStatus() => status;
        protected TransactionStatus Move(TransactionStatus to) { if (status != TransactionStatus.Started) throw new InvalidOperationException("Not started."); Opened(-1); return status = to; }
        protected TransactionStatus Begin() { if (status == TransactionStatus.Started) throw new InvalidOperationException("Already started."); Opened(1); return status = TransactionStatus.Started; }
        protected virtual void Opened(int change) { }
        public TransactionStatus Commit() => Move(TransactionStatus.Committed);
        public TransactionStatus RollBack() => Move(TransactionStatus.RolledBack);
        public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
    }
    public class Transaction(Document document, string name) : TransactionBase(document)
    {
        public string Name { get; } = name;
        public TransactionStatus Start() => Doc.IsModifiable || Doc.IsReadOnly ? throw new InvalidOperationException("The document can't take another transaction now.") : Begin();
        protected override void Opened(int change) => Doc.OpenTransactions += change;
    }
    public class TransactionGroup(Document document, string name) : TransactionBase(document)
    {
        public string Name { get; } = name;
        public TransactionStatus Start() => Begin();
        /// <summary>
        /// Assimilate only marks the group committed here, unlike Revit, where it merges the
        /// group's committed transactions into a single undo item.
        /// </summary>
        public TransactionStatus Assimilate() => Commit();
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : Element { public double Area { get; set; } }
}

namespace Autodesk.Revit.DB.Structure
{
    // Present because the add-in imports this namespace.
    public enum StructuralType { NonStructural }
}

namespace Autodesk.Revit.DB.Events
{
    public class DocumentChangedEventArgs(Document document, ICollection<ElementId> added, ICollection<ElementId> modified, ICollection<ElementId> deleted) : EventArgs
    {
        public Document GetDocument() => document;
        ICollection<ElementId> Passing(ICollection<ElementId> ids, ElementFilter filter) => ids.Where(id => document.GetElement(id) is { } e && filter.PassesFilter(e)).ToList();
        public ICollection<ElementId> GetAddedElementIds(ElementFilter filter) => Passing(added, filter);
        public ICollection<ElementId> GetModifiedElementIds(ElementFilter filter) => Passing(modified, filter);
        public ICollection<ElementId> GetDeletedElementIds() => deleted.ToList();
    }
}

namespace Autodesk.Revit.DB.Visual
{
    public enum AssetType { Appearance }
    // Property names are this stand-in's own.
    public static class Generic { public const string GenericDiffuse = nameof(GenericDiffuse), GenericTransparency = nameof(GenericTransparency); }
    public static class UnifiedBitmap
    {
        public const string UnifiedbitmapBitmap = nameof(UnifiedbitmapBitmap), TextureScaleLock = nameof(TextureScaleLock), TextureRealWorldScaleX = nameof(TextureRealWorldScaleX), TextureRealWorldScaleY = nameof(TextureRealWorldScaleY), TextureWAngle = nameof(TextureWAngle);
    }

    public class Asset(string name, AssetType type, params AssetProperty[] properties)
    {
        readonly List<AssetProperty> items = properties.ToList();
        public string Name { get; } = name;
        public AssetType AssetType { get; } = type;
        public AssetProperty FindByName(string name) => items.FirstOrDefault(p => p.Name == name);
        internal Asset Copy() => new(Name, AssetType, items.Select(p => p.Copy()).ToArray());
    }

    public class AssetProperty(string name)
    {
        Asset connected;
        public string Name { get; } = name;
        public bool IsReadOnly { get; init; }
        public Asset GetSingleConnectedAsset() => connected;
        public void RemoveConnectedAsset() => connected = null;
        // Only the bitmap schema the add-in connects is known; any other gets an empty asset.
        public void AddConnectedAsset(string schemaId) => connected = schemaId != "UnifiedBitmapSchema" ? new(schemaId, AssetType.Appearance) : new(schemaId, AssetType.Appearance,
            new AssetPropertyString(UnifiedBitmap.UnifiedbitmapBitmap), new AssetPropertyBoolean(UnifiedBitmap.TextureScaleLock) { Value = true },
            new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleX, UnitTypeId.Centimeters), new AssetPropertyDistance(UnifiedBitmap.TextureRealWorldScaleY, UnitTypeId.Centimeters), new AssetPropertyDouble(UnifiedBitmap.TextureWAngle));
        internal AssetProperty Copy() { var p = (AssetProperty)MemberwiseClone(); p.connected = connected?.Copy(); return p; }
    }
    public class AssetPropertyDouble(string name) : AssetProperty(name) { public double Value { get; set; } }
    public class AssetPropertyString(string name) : AssetProperty(name) { public string Value { get; set; } = ""; }
    public class AssetPropertyBoolean(string name) : AssetProperty(name) { public bool Value { get; set; } }
    public class AssetPropertyDistance(string name, ForgeTypeId unit) : AssetProperty(name) { public double Value { get; set; } public ForgeTypeId GetUnitTypeId() => unit; }
    public class AssetPropertyDoubleArray4d(string name) : AssetProperty(name)
    {
        Color color = new(0, 0, 0);
        public void SetValueAsColor(Color value) => color = value;
        public Color GetValueAsColor() => color;
    }

    public class AppearanceAssetEditScope(Document document) : IDisposable
    {
        // Edits act on the element's asset directly, so Commit has nothing left to do.
        public Asset Start(ElementId assetId) => (document.GetElement(assetId) as AppearanceAssetElement)?.GetRenderingAsset() ?? throw new ArgumentException("Not an appearance asset.");
        public void Commit(bool updateMaterials) { }
        public void Dispose() { }
    }
}
