// Stand-in for the Revit API (no registry serves it): plain working replacement, see README.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string message) : base(message) { } }
    public class ArgumentException : ApplicationException { public ArgumentException(string message) : base(message) { } }
    public class ArgumentNullException : ArgumentException { public ArgumentNullException(string name) : base("The argument is null: " + name) { } }
    public class ArgumentOutOfRangeException : ArgumentException { public ArgumentOutOfRangeException(string name) : base("The argument is out of range: " + name) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string message) : base(message) { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string message) : base(message) { } }
}

namespace Autodesk.Revit.ApplicationServices
{
    public class Application
    {
        internal readonly List<Document> Opened = new();
        DefinitionFile sharedFile;
        public Application() { }
        public Autodesk.Revit.Creation.Application Create { get; } = new();
        public double ShortCurveTolerance => 0.00256026455729167;
        internal Document ActiveDocument => Opened.LastOrDefault(d => !d.IsLinked);
        public Document OpenDocumentFile(string filename) => ModelFile.Open(this, filename, false);
        // the model file's <SharedParameterFile>
        public DefinitionFile OpenSharedParameterFile() => sharedFile;
        internal void SetSharedParameterFile(DefinitionFile file) { sharedFile = file; }
    }
}

namespace Autodesk.Revit.Creation
{
    public class Application
    {
        internal Application() { }
        public CategorySet NewCategorySet() => new();
        public InstanceBinding NewInstanceBinding(CategorySet categorySet) => new(categorySet);
        public TypeBinding NewTypeBinding(CategorySet categorySet) => new(categorySet);
    }
}

namespace Autodesk.Revit.DB.Architecture
{
    public class Room : SpatialElement
    {
        internal Room() { CatId = new ElementId(BuiltInCategory.OST_Rooms); }
        public GeometryElement ClosedShell => Shell();
        public override GeometryElement get_Geometry(Options options) => Shell();
    }

    public class TopographySurface : Element
    {
        /// <summary>
        /// IsSiteSubRegion is always false and AsSiteSubRegion always null in this stub, while
        /// Revit reports real site subregions.
        /// </summary>
        public bool IsSiteSubRegion => false;
        public SiteSubRegion AsSiteSubRegion() => null;
    }

    public class SiteSubRegion
    {
        /// <summary>
        /// GetBoundary always gives an empty list in this stub, while Revit returns the subregion's
        /// boundary loops.
        /// </summary>
        public IList<CurveLoop> GetBoundary() => new List<CurveLoop>();
    }

    public class BuildingPad : Element
    {
        internal List<List<XYZ>> Pts = new();
        internal double Z;
        public IList<CurveLoop> GetBoundary() => Loops(Pts, Z);
    }
}

namespace Autodesk.Revit.DB.Mechanical
{
    public class Space : SpatialElement
    {
        internal Space() { CatId = new ElementId(BuiltInCategory.OST_MEPSpaces); }
        public GeometryElement ClosedShell => Shell();
        public override GeometryElement get_Geometry(Options options) => Shell();
    }
}

namespace Autodesk.Revit.DB.Plumbing
{
    public class PipingSystem : MEPSystem { }
}

namespace Autodesk.Revit.DB.IFC
{
    public static class ExporterIFCUtils
    {
        // fresh loops on every call, at the spatial element's base elevation, outer loop first
        public static IList<CurveLoop> GetRoomBoundaryAsCurveLoopArray(SpatialElement spatialElement, SpatialElementBoundaryOptions options, bool includeFreeBoundaries) =>
            spatialElement.Boundary();
    }
}
