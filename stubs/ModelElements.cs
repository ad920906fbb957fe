// Stand-in for the Revit API (no registry serves it): plain working replacement, see README.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using RX = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB;

public partial class Element
{
    internal ElementId CatId = ElementId.InvalidElementId, TypeId = ElementId.InvalidElementId, Group = ElementId.InvalidElementId, LevelRef = ElementId.InvalidElementId;
    internal Element Owner;
    internal Solid Shape;
    string name = "";

    internal Element() { }
    public Document Document { get; internal set; }
    public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
    public virtual string Name { get => name; set { string old = name; Document?.Modified(() => name = old); name = value ?? ""; } }
    public virtual Category Category => Document == null ? null : Category.GetCategory(Document, CatId);
    public ElementId GroupId => Group;
    /// <summary>
    /// Always null here, as Revit gives for an element of the main model, so no element belongs to
    /// a design option.
    /// </summary>
    public DesignOption DesignOption => null;
    public ElementId LevelId => LevelRef;
    public virtual Location Location => null;
    public ElementId GetTypeId() => TypeId;
    public bool IsValidObject => Document?.GetElement(Id) == this;
    /// <summary>
    /// Always false here; Revit reports whether the element is hidden in the given view.
    /// </summary>
    public bool IsHidden(View view) => false;
    /// <summary>
    /// The view is ignored here; Revit can return a box specific to that view.
    /// </summary>
    public virtual BoundingBoxXYZ get_BoundingBox(View view) => Shape?.GetBoundingBox();
    public virtual GeometryElement get_Geometry(Options options) => Shape == null ? null : Geo(Shape.Transformed(Transform.Identity));
    public IList<ElementId> GetDependentElements(ElementFilter filter) =>
        Document.AllElements.Where(e => e.Owner == this && (filter == null || filter.PassesFilter(e))).Select(e => e.Id).ToList();

    internal static GeometryElement Geo(params GeometryObject[] objects) => new GeometryElement(objects);
    // a closed loop of lines through the points, at height z (or at the points' own heights)
    internal static CurveLoop Loop(IList<XYZ> points, double? z)
    {
        var loop = new CurveLoop();
        XYZ At(XYZ p) => new XYZ(p.X, p.Y, z ?? p.Z);
        for (int i = 0; i < points.Count; i++)
            if (points[i].DistanceTo(points[(i + 1) % points.Count]) > 1e-9) loop.Append(Line.CreateBound(At(points[i]), At(points[(i + 1) % points.Count])));
        return loop;
    }
    internal static double SignedArea(IList<XYZ> p) => Enumerable.Range(0, p.Count).Sum(i => p[i].X * p[(i + 1) % p.Count].Y - p[(i + 1) % p.Count].X * p[i].Y) / 2;
    // outer loop counterclockwise, holes clockwise
    internal static List<CurveLoop> Loops(List<List<XYZ>> pts, double z) =>
        pts.Select((p, i) => Loop((SignedArea(p) > 0) == (i == 0) ? p : p.AsEnumerable().Reverse().ToList(), z)).ToList();
    internal static Solid Extrude(List<List<XYZ>> pts, double z, double height) =>
        GeometryCreationUtilities.CreateExtrusionGeometry(Loops(pts, z), XYZ.BasisZ, height);
}

public class ElementType : Element { }
public class FamilySymbol : ElementType { }
public class AreaScheme : Element { }
public class MEPSystem : Element { }
public class DesignOption : Element { public bool IsPrimary => true; }

public class Material : Element
{
    internal Material() { CatId = new ElementId(BuiltInCategory.OST_Materials); }
    public static ElementId Create(Document document, string name)
    {
        if (document.AllElements.OfType<Material>().Any(m => m.Name == name)) throw new RX.ArgumentException("The material name is already in use: " + name);
        var m = document.Add(new Material());
        m.Name = name;
        return m.Id;
    }
}

public class GraphicsStyle : Element
{
    internal GraphicsStyle(Category category) { GraphicsStyleCategory = category; }
    public Category GraphicsStyleCategory { get; }
    public override string Name { get => GraphicsStyleCategory.Name; set { } }
}

public class Level : Element
{
    internal XYZ Min = new(-100000 / 304.8, -100000 / 304.8, 0), Max = new(100000 / 304.8, 100000 / 304.8, 0);
    static InternalDefinition Elev => InternalDefinition.BuiltIn(BuiltInParameter.LEVEL_ELEV);
    internal Level() { CatId = new ElementId(BuiltInCategory.OST_Levels); }
    public double Elevation { get => ValueOf(Elev) is double d ? d : 0; set => SetValue(Elev, value); }
    public double ProjectElevation => Elevation;
    internal override IEnumerable<InternalDefinition> BuiltIns() => base.BuiltIns().Concat(new[] { Elev });
    public override BoundingBoxXYZ get_BoundingBox(View view) => null;
    // with a view: a thin plate whose bottom face (Faces[0]) covers the level's extent at its elevation
    public override GeometryElement get_Geometry(Options options) => options?.View == null ? null
        : Geo(Extrude(new List<List<XYZ>> { new List<XYZ> { Min, new XYZ(Max.X, Min.Y, 0), Max, new XYZ(Min.X, Max.Y, 0) } }, Elevation, 1 / 12.0));
}

public class View : Element
{
    internal readonly HashSet<long> Hidden = new();
    internal View(ViewType type) { ViewType = type; CatId = new ElementId(BuiltInCategory.OST_Views); }
    public ViewType ViewType { get; }
    public bool IsTemplate { get; internal set; }
    public DisplayStyle DisplayStyle { get; internal set; } = DisplayStyle.HLR;
    public bool AreAnnotationCategoriesHidden { get; internal set; }
    public bool GetCategoryHidden(ElementId categoryId) => Hidden.Contains(categoryId.Value);
}

public class View3D : View
{
    internal View3D() : base(ViewType.ThreeD) { }
    public bool IsSectionBoxActive { get; internal set; }
}

// nothing creates one: the model file holds no schedules
public class ViewSchedule : View { ViewSchedule() : base(default) { } }

public class Options
{
    public View View { get; set; }
    public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Undefined;
    public bool ComputeReferences { get; set; }
    public bool IncludeNonVisibleObjects { get; set; }
}

public class Reference { public Reference(Element element) { ElementId = element.Id; } public ElementId ElementId { get; } }

public class Location { }
public class LocationPoint : Location { internal LocationPoint(XYZ point) { Point = point; } public XYZ Point { get; } }

public class ProjectLocation
{
    readonly double elevation;
    internal ProjectLocation(double elevation) { this.elevation = elevation; }
    /// <summary>
    /// The point is ignored, and east-west, north-south and angle are always zero; Revit computes
    /// the position of the given point.
    /// </summary>
    public ProjectPosition GetProjectPosition(XYZ point) => new(0, 0, elevation, 0);
}
/// <summary>
/// Only the elevation is kept, and the other three arguments are dropped; Revit exposes them as
/// EastWest, NorthSouth and Angle.
/// </summary>
public class ProjectPosition { public ProjectPosition(double eastWest, double northSouth, double elevation, double angle) { Elevation = elevation; } public double Elevation { get; set; } }

public class SpatialElement : Element
{
    internal List<List<XYZ>> Pts = new();
    internal double Height = 10, Offset;
    internal XYZ Point;
    static InternalDefinition D(BuiltInParameter b) => InternalDefinition.BuiltIn(b);

    public Level Level => Document?.GetElement(LevelId) as Level;
    internal double BaseZ => (Level?.Elevation ?? 0) + Offset;
    public double Area => Pts.Count == 0 ? 0 : Math.Abs(SignedArea(Pts[0])) - Pts.Skip(1).Sum(p => Math.Abs(SignedArea(p)));
    public string Number { get => ValueOf(D(BuiltInParameter.ROOM_NUMBER)) as string ?? ""; set => SetValue(D(BuiltInParameter.ROOM_NUMBER), value); }
    public override string Name { get => ((ValueOf(D(BuiltInParameter.ROOM_NAME)) as string ?? "") + " " + Number).Trim(); set => SetValue(D(BuiltInParameter.ROOM_NAME), value); }
    public override Location Location => Area > 0 && Point != null ? new LocationPoint(new XYZ(Point.X, Point.Y, BaseZ)) : null;

    internal override IEnumerable<InternalDefinition> BuiltIns() => base.BuiltIns().Concat(new[]
        { D(BuiltInParameter.ROOM_NAME), D(BuiltInParameter.ROOM_NUMBER) });

    internal List<CurveLoop> Boundary() => Area > 0 ? Loops(Pts, BaseZ) : new List<CurveLoop>();
    /// <summary>
    /// The options are ignored, and each segment carries no curve or element; Revit's segments give
    /// the boundary curve and the bounding element.
    /// </summary>
    public IList<IList<BoundarySegment>> GetBoundarySegments(SpatialElementBoundaryOptions options) =>
        Boundary().Select(l => (IList<BoundarySegment>)l.Select(c => new BoundarySegment()).ToList()).ToList();
    public override BoundingBoxXYZ get_BoundingBox(View view) => Area <= 0 ? null
        : new BoundingBoxXYZ { Min = new XYZ(Pts[0].Min(q => q.X), Pts[0].Min(q => q.Y), BaseZ), Max = new XYZ(Pts[0].Max(q => q.X), Pts[0].Max(q => q.Y), BaseZ + Height) };
    internal GeometryElement Shell() => Area > 0 && Height > 0 ? Geo(Extrude(Pts, BaseZ, Height)) : null;
}

public class Area : SpatialElement
{
    internal Area() { CatId = new ElementId(BuiltInCategory.OST_Areas); }
    public override GeometryElement get_Geometry(Options options) => null;
}

public class BoundarySegment { internal BoundarySegment() { } }

public class SpatialElementBoundaryOptions
{
    public SpatialElementBoundaryLocation SpatialElementBoundaryLocation { get; set; } = SpatialElementBoundaryLocation.Finish;
}

public class AreaVolumeSettings
{
    public static AreaVolumeSettings GetAreaVolumeSettings(Document document) => new();
    /// <summary>
    /// Always Finish, whatever the spatial element type; Revit returns the setting stored in the
    /// project.
    /// </summary>
    public SpatialElementBoundaryLocation GetSpatialElementBoundaryLocation(SpatialElementType spType) => SpatialElementBoundaryLocation.Finish;
}

public class RevitLinkInstance : Element
{
    internal Document Linked;
    internal Transform Placement = Transform.Identity;
    internal string File;
    internal RevitLinkInstance() { CatId = new ElementId(BuiltInCategory.OST_RvtLinks); }
    public Document GetLinkDocument() => Linked;
    public Transform GetTotalTransform() => Placement.Multiply(Transform.Identity);
}

public class RevitLinkType : ElementType
{
    internal bool Found;
    internal RevitLinkType() { CatId = new ElementId(BuiltInCategory.OST_RvtLinks); }
    /// <summary>
    /// Always false here; Revit reports whether the link was unloaded for the current user only.
    /// </summary>
    public bool LocallyUnloaded => false;
    public bool IsExternalFileReference() => true;
    public ExternalFileReference GetExternalFileReference() => new(Found ? LinkedFileStatus.Loaded : LinkedFileStatus.NotFound);
}

public class ExternalFileReference
{
    readonly LinkedFileStatus status;
    internal ExternalFileReference(LinkedFileStatus status) { this.status = status; }
    public LinkedFileStatus GetLinkedFileStatus() => status;
}

public class FamilyInstance : Element
{
    public FamilySymbol Symbol => Document?.GetElement(TypeId) as FamilySymbol;
    public GeometryObject GetGeometryObjectFromReference(Reference reference) => Shape;
    // as in Revit, the solid comes wrapped in a GeometryInstance (identity transform: the solid is in model coordinates)
    public override GeometryElement get_Geometry(Options options) =>
        Shape == null ? null : Geo(new GeometryInstance(Geo(Shape.Transformed(Transform.Identity)), Transform.Identity));
}

public class FloorType : ElementType
{
    internal List<(double Width, bool Core)> Layers = new();
    internal FloorType() { CatId = new ElementId(BuiltInCategory.OST_Floors); }
    public CompoundStructure GetCompoundStructure() => new(Layers);
}

public class CompoundStructure
{
    readonly List<(double Width, bool Core)> layers;
    internal CompoundStructure(List<(double, bool)> layers) { this.layers = layers.ToList(); }
    public int LayerCount => layers.Count;
    public int VariableLayerIndex => -1;
    public double GetLayerWidth(int layerIdx) => layers[layerIdx].Width;
    public bool IsCoreLayer(int layerIdx) => layers[layerIdx].Core;
    public double GetWidth() => layers.Sum(l => l.Width);
}

public class Floor : Element { public FloorType FloorType => Document?.GetElement(TypeId) as FloorType; }

public class Sketch : Element
{
    internal List<List<XYZ>> Pts = new();
    internal double Z;
    public CurveArrArray Profile => Loops(Pts, Z).Aggregate(new CurveArrArray(), (p, l) => { var a = new CurveArray(); l.ToList().ForEach(a.Append); p.Append(a); return p; });
}

public class DirectShape : Element
{
    public static DirectShape CreateElement(Document document, ElementId categoryId)
    {
        if (Category.GetCategory(document, categoryId) == null) throw new RX.ArgumentException("The category is not valid for a DirectShape.");
        return document.Add(new DirectShape { CatId = categoryId });
    }
    public void SetShape(IList<GeometryObject> shape)
    {
        // Only solids are kept, so other objects are dropped, such as meshes, which Revit also
        // accepts.
        var solids = shape.OfType<Solid>().Select(s => s.Transformed(Transform.Identity)).ToList();
        if (solids.Count == 0) throw new RX.ArgumentException("The shape has no solid.");
        Solid old = Shape;
        Document.Modified(() => Shape = old);
        Shape = new Solid(solids.SelectMany(s => s.Lumps).ToList());
    }
}

public class FilledRegionType : ElementType { }

public class FilledRegion : Element
{
    internal List<List<XYZ>> Pts = new();
    internal double Z;
    internal FilledRegion() { CatId = new ElementId(BuiltInCategory.OST_DetailComponents); }
    public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;
    public static FilledRegion Create(Document document, ElementId typeId, ElementId viewId, IList<CurveLoop> boundaries)
    {
        if (!(document.GetElement(typeId) is FilledRegionType)) throw new RX.ArgumentException("typeId is not a FilledRegionType.");
        if (!(document.GetElement(viewId) is View v) || v is View3D) throw new RX.ArgumentException("The view cannot hold a filled region.");
        if (boundaries == null || boundaries.Count == 0 || boundaries.Any(l => l.IsOpen())) throw new RX.ArgumentException("The boundaries must be closed loops.");
        var pts = boundaries.Select(l => l.Select(c => c.GetEndPoint(0)).ToList()).ToList();
        return document.Add(new FilledRegion { TypeId = typeId, OwnerViewId = viewId, Pts = pts, Z = pts[0][0].Z });
    }
    public IList<CurveLoop> GetBoundaries() => Loops(Pts, Z);
    public override BoundingBoxXYZ get_BoundingBox(View view) => Solid.CreateSheet(GetBoundaries()).GetBoundingBox();
    public override GeometryElement get_Geometry(Options options) => Geo(Solid.CreateSheet(GetBoundaries()));
}

public class ParameterFilterElement : Element
{
    internal List<ElementId> Categories = new();
    internal ElementFilter Filter;
    public static bool IsNameUnique(Document aDocument, string name) => !aDocument.AllElements.OfType<ParameterFilterElement>().Any(f => f.Name == name);
    public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories) => Create(document, name, categories, null);
    public static ParameterFilterElement Create(Document document, string name, ICollection<ElementId> categories, ElementFilter elementFilter)
    {
        if (string.IsNullOrWhiteSpace(name) || !IsNameUnique(document, name)) throw new RX.ArgumentException("The name \"" + name + "\" is already in use or not valid.");
        var f = document.Add(new ParameterFilterElement { Categories = categories.ToList(), Filter = elementFilter });
        f.Name = name;
        return f;
    }
    public ICollection<ElementId> GetCategories() => Categories.ToList();
    public ElementFilter GetElementFilter() => Filter;
}

public class WorksetId { public static readonly WorksetId InvalidWorksetId = new(-1); public WorksetId(int id) { } }
public class Workset { public string Name => ""; }
/// <summary>
/// Always null here; Revit returns the workset for a valid id.
/// </summary>
public class WorksetTable { internal WorksetTable() { } public Workset GetWorkset(WorksetId id) => null; }

public static class WorksharingUtils
{
    /// <summary>
    /// Fixed answers whatever the arguments: no owner and not owned here, and current with central
    /// in the next method; Revit reports the element's actual worksharing state.
    /// </summary>
    public static CheckoutStatus GetCheckoutStatus(Document document, ElementId elementId, out string owner) { owner = ""; return CheckoutStatus.NotOwned; }
    public static ModelUpdatesStatus GetModelUpdatesStatus(Document document, ElementId elementId) => ModelUpdatesStatus.CurrentWithCentral;
}
