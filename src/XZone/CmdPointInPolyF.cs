/*
 * Holds two manual-transaction Revit commands that collect planar boundary loops from the current
 * selection in the same way. Rooms, areas and spaces give their boundary loops through the IFC
 * exporter utility. Any other element gives the profile of its single dependent Sketch. C2Offset
 * reads offset settings from a dialog, lets ClipperUtil combine and offset all collected loops
 * into one loop, and draws it as a filled region in the active view. C2PointInPoly turns the first
 * collected loop into a Clipper path and keeps asking for picked points, reporting whether each
 * lies inside, on or outside it.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Clipper2Lib;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.IFC;
using System.Diagnostics;

namespace XZone
{
    /// <summary>
    /// Manual mode lets the command open its own transaction, which the filled region creation
    /// below needs.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class C2Offset : IExternalCommand
    {
        ClipperOffset OffsetUtil = new ClipperOffset(2.0d, 0.0d, false, false);
        UIDocument uidoc;
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;

            // These values are replaced whenever the dialog returns OK. Any other dialog result
            // ends the command as Cancelled, so the offset always uses the dialog's values.
            JoinType jt = JoinType.Square;
            EndType et = EndType.Butt;
            double offset = 100;
            using (var viewForm = new ClipperTestUI())
            {
                if (viewForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    jt = viewForm.JoinType;
                    et = viewForm.EndType;
                    offset = viewForm.Offset;
                }
                else
                {
                    return Result.Cancelled;
                }
            }

            List<CurveLoop> loops = new List<CurveLoop>();

            // One selected element can add several loops, for example an outer boundary plus inner
            // ones. Loops are added in selection order.
            foreach (ElementId elId in uidoc.Selection.GetElementIds())
            {
                Element e = doc.GetElement(elId);

                if (e is SpatialElement sp)
                {
                    // Get options for boundary segments
                    SpatialElementBoundaryOptions op = GetSpatialElementBoundaryOptions(sp);
                    // Rooms and MEP spaces always use the wall centre line, overriding the
                    // document setting. Areas keep the location chosen from AreaVolumeSettings.
                    if (e.Category.Id == new ElementId(BuiltInCategory.OST_Rooms) || e.Category.Id == new ElementId(BuiltInCategory.OST_MEPSpaces))
                    {
                        op.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center;
                    }
                    // An element whose boundaries throw or come back empty is skipped without a
                    // message.
                    if (GetSpatialBoundaries(sp, op, out IList<CurveLoop> bounds))
                    {
                        loops.AddRange(bounds);
                    }
                }
                else
                {
                    // Any other element counts only if it owns exactly one dependent Sketch.
                    // Otherwise it adds nothing.
                    Sketch sketch = GetSketch(uidoc, e);
                    if (sketch != null)
                    {
                        loops.AddRange(GetSketchAsCurveLoop(sketch, Transform.Identity));
                    }
                }
            }

            // Fails with no message when no selected element gave a loop.
            if (loops.Count == 0) { return Result.Failed; }

            // Every collected loop goes into one offset call that yields a single CurveLoop. The
            // application's ShortCurveTolerance, the shortest curve length Revit accepts, is
            // passed along with the distance and the join and end types.
            if (
                !ClipperUtil.GetOffsetCurveLoopD
                (loops, offset, doc.Application.ShortCurveTolerance, out CurveLoop loop, jt, et)
               )
            {
                TaskDialog.Show("Offset Error", "Failed to create offset curve.");
                return Result.Failed;
            }
            List<CurveLoop> boundaries = new List<CurveLoop> { loop };

            // Creating the region changes the document, so it runs inside this transaction. The
            // transaction is committed even if creation failed and was reported inside
            // CreateIntersectRegion.
            using (var tr = new Transaction(uidoc.Document, "Debug"))
            {
                tr.Start();
                CreateIntersectRegion(uidoc, boundaries);
                tr.Commit();
            }

            return Result.Succeeded;

        }

        /// <summary>
        /// Starts from Finish and returns that unchanged for a null element or one that is not a
        /// Room, Area or Space. Otherwise it reads the boundary location that the document's
        /// AreaVolumeSettings holds for that element type. For example, an Area maps to
        /// SpatialElementType.Area and takes the area setting.
        /// </summary>
        SpatialElementBoundaryOptions GetSpatialElementBoundaryOptions(SpatialElement spatialElement)
        {
            // Create settings to return
            SpatialElementBoundaryOptions spatialElementBoundaryOptions = new SpatialElementBoundaryOptions();

            // Default to finish
            spatialElementBoundaryOptions.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;

            // Check for valid input
            if (spatialElement == null)
            {
                return spatialElementBoundaryOptions;
            }

            // Check the type of the spatial element in order
            // to get the proper boundary settings
            SpatialElementType spatialElementType = SpatialElementType.Room;

            if (spatialElement is Room)
            {
                spatialElementType = SpatialElementType.Room;
            }
            else if (spatialElement is Autodesk.Revit.DB.Area)
            {
                spatialElementType = SpatialElementType.Area;
            }
            else if (spatialElement is Autodesk.Revit.DB.Mechanical.Space)
            {
                spatialElementType = SpatialElementType.Space;
            }
            else
            {
                return spatialElementBoundaryOptions;
            }

            // Get the area volume settings from the document 
            // of the spatial element
            AreaVolumeSettings areaVolumeSettings = AreaVolumeSettings.GetAreaVolumeSettings(spatialElement.Document);

            // From the area settings, get the type of boundary required
            if (areaVolumeSettings != null)
            {
                spatialElementBoundaryOptions.SpatialElementBoundaryLocation =
                    areaVolumeSettings.GetSpatialElementBoundaryLocation(spatialElementType);
            }

            return spatialElementBoundaryOptions;
        }

        /// <summary>
        /// Returns false if the IFC utility throws or gives a null or empty list, so callers read
        /// the out value only when the result is true. After an exception the out value is an empty
        /// list.
        /// </summary>
        bool GetSpatialBoundaries(SpatialElement spatialElement, SpatialElementBoundaryOptions options, out IList<CurveLoop> boundaries)
        {

            IList<IList<BoundarySegment>> bSegments = new List<IList<BoundarySegment>>();
            boundaries = new List<CurveLoop>();
            try
            {
                bSegments = spatialElement.GetBoundarySegments(options);
                boundaries = ExporterIFCUtils.GetRoomBoundaryAsCurveLoopArray(spatialElement, options, true);
            }
            catch
            {
                return false;
            }
            if (boundaries == null || boundaries.Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each CurveArray in the sketch profile becomes one CurveLoop. CurveLoop.Create throws
        /// unless each curve starts where the previous one ends, so the curves are ordered first.
        /// </summary>
        IList<CurveLoop> GetSketchAsCurveLoop(Sketch sketch, Transform t)
        {
            CurveArrArray pairs = sketch.Profile;
            IList<CurveLoop> loops = new List<CurveLoop>();
            foreach (CurveArray ca in pairs)
            {
                IList<Curve> curves = new List<Curve>();
                foreach (Curve curve in ca)
                {
                    curves.Add(curve);
                }

                // The same list is passed on to CurveLoop.Create, so any reordering by this call
                // must happen in that list.
                XUtils.SortCurvesContiguous(curves);
                CurveLoop loop = CurveLoop.Create(curves);
                // With Transform.Identity, as both commands pass, the loop keeps its sketch
                // coordinates.
                loop = CurveLoop.CreateViaTransform(loop, t);
                loops.Add(loop);
            }
            return loops;

        }

        /// <summary>
        /// Returns null unless the element has exactly one dependent element of class Sketch. With
        /// zero or several candidates, the caller ignores the element.
        /// </summary>
        Sketch GetSketch(UIDocument uidoc, Element e)
        {
            ElementClassFilter filter = new ElementClassFilter(typeof(Sketch));
            Sketch sketch = null;
            IList<ElementId> dependents = e.GetDependentElements(filter);
            if (dependents.Count == 1)
            {
                sketch = uidoc.Document.GetElement(dependents[0]) as Sketch;
            }
            return sketch;
        }

        /// <summary>
        /// Draws the given loops as one filled region in the active graphical view, using a type
        /// named "Solid_Black" when exactly one such type exists.
        /// </summary>
        void CreateIntersectRegion(UIDocument uidoc, IList<CurveLoop> _curveLoops)
        {

            List<FilledRegionType> frtList = new FilteredElementCollector(uidoc.Document)
                            .WhereElementIsElementType()
                            .OfClass(typeof(FilledRegionType))
                            .Cast<FilledRegionType>()
                            .ToList();


            FilledRegionType intersectType = null;
            // Names are matched exactly, including case.
            var frt = frtList.Where(x => x.Name == "Solid_Black");

            if (frt.Count() == 1)
            {
                intersectType = frt.First();
            }
            else
            {
                // With no match or with duplicate matches, the first filled region type in the
                // document is used. First throws if the document has none, and that happens
                // outside the try below.
                intersectType = frtList.First();
            }

            // Errors from FilledRegion.Create, such as loops it cannot accept, are only shown in a
            // dialog and do not stop the command.
            try
            {
                FilledRegion fr = FilledRegion.Create(
                                uidoc.Document,
                                intersectType.Id,
                                uidoc.ActiveGraphicalView.Id,
                                _curveLoops
                                );
                // Regenerates the document so the new region is brought up to date before the
                // caller commits.
                uidoc.Document.Regenerate();
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Boundaries", ex.Message);
            }

        }


    }

    /// <summary>
    /// Only reads geometry and asks for points, and it opens no transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class C2PointInPoly : IExternalCommand
    {
        UIDocument uidoc;
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            uidoc = commandData.Application.ActiveUIDocument;
            Document doc = uidoc.Document;
            // Filled in the same way as in C2Offset, using this class's copies of the helpers.
            List<CurveLoop> perimList = new List<CurveLoop>();

            foreach (ElementId elId in uidoc.Selection.GetElementIds())
            {
                Element e = doc.GetElement(elId);

                if (e is SpatialElement sp)
                {
                    // Get options for boundary segments
                    SpatialElementBoundaryOptions op = GetSpatialElementBoundaryOptions(sp);
                    if (e.Category.Id == new ElementId(BuiltInCategory.OST_Rooms) || e.Category.Id == new ElementId(BuiltInCategory.OST_MEPSpaces))
                    {
                        op.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center;
                    }
                    if (GetSpatialBoundaries(sp, op, out IList<CurveLoop> bounds))
                    {
                        perimList.AddRange(bounds);
                    }
                }
                else
                {
                    Sketch sketch = GetSketch(uidoc, e);
                    if (sketch != null)
                    {
                        perimList.AddRange(GetSketchAsCurveLoop(sketch, Transform.Identity));
                    }
                }
            }

            // Fails with no message when nothing selected gave a loop.
            if (perimList.Count == 0) { return Result.Failed; }

            // Only the first collected loop is tested, and any further loops are ignored. The
            // point and the path are both built by ClipperUtil so that they share the same integer
            // coordinate space.
            IEnumerable<Point64> points = ClipperUtil.GetCurveLoopPoints(perimList.FirstOrDefault());
            Path64 path = new Path64();
            path.AddRange(points);

            // Caps the session at 100 picks.
            int count = 0;

            while (count < 100)
            {
                try
                {
                    // PickPoint throws when the user cancels the pick, for example with Escape.
                    // The catch below turns that into a normal end of the command.
                    Point64 targetPoint = ClipperUtil.GetPoint64(uidoc.Selection.PickPoint("Pick a point to test if it is inside the polygon"));
                    // Clipper returns IsInside, IsOn or IsOutside, and each result gets its own
                    // message.
                    PointInPolygonResult res = Clipper.PointInPolygon(targetPoint, path);
                    if (res == PointInPolygonResult.IsOutside)
                    {
                        TaskDialog.Show("Point in Polygon", "The point is outside the polygon");
                    }
                    else if (res == PointInPolygonResult.IsOn)
                    {
                        TaskDialog.Show("Point in Polygon", "The point is on the edge of the polygon");
                    }
                    else if (res == PointInPolygonResult.IsInside)
                    {
                        TaskDialog.Show("Point in Polygon", "The point is inside the polygon");
                    }
                    // Counts only picks that completed and were tested.
                    count++;
                }
                catch
                {
                    // Any exception, including a cancelled pick, ends the loop and reports
                    // success.
                    return Result.Succeeded;
                }
            }


            // Reached only after 100 completed picks.
            return Result.Succeeded;

        }

        /// <summary>
        /// Works the same as C2Offset's version: Finish by default, or the document's
        /// AreaVolumeSettings location for a Room, Area or Space.
        /// </summary>
        SpatialElementBoundaryOptions GetSpatialElementBoundaryOptions(SpatialElement spatialElement)
        {
            // Create settings to return
            SpatialElementBoundaryOptions spatialElementBoundaryOptions = new SpatialElementBoundaryOptions();

            // Default to finish
            spatialElementBoundaryOptions.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish;

            // Check for valid input
            if (spatialElement == null)
            {
                return spatialElementBoundaryOptions;
            }

            // Check the type of the spatial element in order
            // to get the proper boundary settings
            SpatialElementType spatialElementType = SpatialElementType.Room;

            if (spatialElement is Room)
            {
                spatialElementType = SpatialElementType.Room;
            }
            else if (spatialElement is Autodesk.Revit.DB.Area)
            {
                spatialElementType = SpatialElementType.Area;
            }
            else if (spatialElement is Autodesk.Revit.DB.Mechanical.Space)
            {
                spatialElementType = SpatialElementType.Space;
            }
            else
            {
                return spatialElementBoundaryOptions;
            }

            // Get the area volume settings from the document 
            // of the spatial element
            AreaVolumeSettings areaVolumeSettings = AreaVolumeSettings.GetAreaVolumeSettings(spatialElement.Document);

            // From the area settings, get the type of boundary required
            if (areaVolumeSettings != null)
            {
                spatialElementBoundaryOptions.SpatialElementBoundaryLocation =
                    areaVolumeSettings.GetSpatialElementBoundaryLocation(spatialElementType);
            }

            return spatialElementBoundaryOptions;
        }

        /// <summary>
        /// Works the same as C2Offset's version: false on an exception or on a null or empty loop
        /// list.
        /// </summary>
        bool GetSpatialBoundaries(SpatialElement spatialElement, SpatialElementBoundaryOptions options, out IList<CurveLoop> boundaries)
        {

            IList<IList<BoundarySegment>> bSegments = new List<IList<BoundarySegment>>();
            boundaries = new List<CurveLoop>();
            try
            {
                bSegments = spatialElement.GetBoundarySegments(options);
                boundaries = ExporterIFCUtils.GetRoomBoundaryAsCurveLoopArray(spatialElement, options, true);
            }
            catch
            {
                return false;
            }
            if (boundaries == null || boundaries.Count == 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Works the same as C2Offset's version: each profile CurveArray is ordered into a
        /// contiguous loop and then transformed.
        /// </summary>
        IList<CurveLoop> GetSketchAsCurveLoop(Sketch sketch, Transform t)
        {
            CurveArrArray pairs = sketch.Profile;
            IList<CurveLoop> loops = new List<CurveLoop>();
            foreach (CurveArray ca in pairs)
            {
                IList<Curve> curves = new List<Curve>();
                foreach (Curve curve in ca)
                {
                    curves.Add(curve);
                }

                XUtils.SortCurvesContiguous(curves);
                CurveLoop loop = CurveLoop.Create(curves);
                loop = CurveLoop.CreateViaTransform(loop, t);
                loops.Add(loop);
            }
            return loops;

        }

        /// <summary>
        /// Works the same as C2Offset's version: a Sketch only when exactly one dependent Sketch
        /// exists, otherwise null.
        /// </summary>
        Sketch GetSketch(UIDocument uidoc, Element e)
        {
            ElementClassFilter filter = new ElementClassFilter(typeof(Sketch));
            Sketch sketch = null;
            IList<ElementId> dependents = e.GetDependentElements(filter);
            if (dependents.Count == 1)
            {
                sketch = uidoc.Document.GetElement(dependents[0]) as Sketch;
            }
            return sketch;
        }
    }
}
