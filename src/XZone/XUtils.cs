/*
 * Static helpers for a Revit add-in that read and write element parameters, collect elements (by
 * parameter filter, from the current selection, from loaded links) and extract boundary curve
 * loops from rooms, spaces, areas, site subregions, building pads, levels, filled regions and
 * general solids. GetCurveLoop and GetCurveLoops dispatch on element type: spatial elements go
 * through GetSpatialElementBoundaryOptions and GetSpatialBoundaries, and other elements go through
 * GetElementSolids and GetHorisontalFace to the largest horizontal planar face. Parameter writes
 * funnel into the Set*Parameter helpers, which reject read-only parameters and can check
 * worksharing availability through ElementIsAvailable; like any Revit model change, they need an
 * open transaction. The only shared state is static: tolerances, category lists and the default
 * ribbon panel name. Ribbon helpers build panels, tabs, pulldowns and push buttons, converting GDI
 * bitmaps to WPF images.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Windows.Media.Imaging;
using Autodesk.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.IFC;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

namespace XZone
{
    /// <summary>
    /// Stateless utility class; every member is static and works only on the arguments passed in
    /// plus the constants and lists declared below.
    /// </summary>
    public class XUtils
    {

        /// <summary>
        /// Revit's internal length unit is the foot, so 1/12 is one inch and _sixteenth is about
        /// 0.0052 ft; _sixteenth is the endpoint gap tolerance used by SortCurvesContiguous.
        /// </summary>
        const double _inch = 1.0 / 12.0;
        const double _sixteenth = _inch / 16.0;
        /// <summary>
        /// Returns true only when the element has the parameter identified by
        /// LocalParamUtil.guidExcludeElement and its integer value is exactly 1; a null element, a
        /// missing parameter or any other value gives false.
        /// </summary>
        public static bool IsExcluded(Element elem)
        {
            if ( elem == null )
                return false;

            // The lookup is by GUID, so it finds a shared parameter regardless of its display
            // name.
            Parameter pExclude = elem.get_Parameter(LocalParamUtil.guidExcludeElement);
            if( pExclude != null)
            {
                if( pExclude.AsInteger() == 1)
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// Returns the non-type elements that are in the filter's categories and, when present,
        /// pass its element filter, keeping only elements that are in no design option or in a
        /// primary one; a null filter yields an empty list.
        /// </summary>
        public static List<Element> GetElementsByFilter(Document doc, ParameterFilterElement pfe)
        {
            if (null == pfe)
                return new List<Element>();

            var elementFilter = pfe.GetElementFilter();

            ElementFilter cateFitler = null;
            if (null != pfe)
                cateFitler = new ElementMulticategoryFilter(pfe.GetCategories());

            // The category filter is applied first, so the rule-based element filter below only
            // narrows the elements already in the filter's categories.
            FilteredElementCollector elems = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(cateFitler);

            // The rule filter is skipped when the filter element supplies none, and the result is
            // then defined by categories alone.
            if (null != elementFilter)
                elems.WherePasses(elementFilter);

            List<Element> ret = new List<Element>();
            foreach (var item in elems)
            {
                // Elements in a secondary design option fail both tests below and are dropped, so
                // the list reflects only the primary design.
                if (null == item.DesignOption)
                {
                    ret.Add(item);
                    continue;
                }

                if (item.DesignOption.IsPrimary)
                {
                    ret.Add(item);
                    continue;
                }
            }
            
            return ret;
        }
        /// <summary>
        /// Builds a bound line through p along v from p − 1000·v to p + 1000·v; for p = (0,0,0) and
        /// v = (0,0,1) that is z = −1000 to z = 1000 ft. Its length scales with |v|, and a zero v
        /// would make both ends coincide.
        /// </summary>
        public static Line CreateIntersectLine(XYZ p, XYZ v)
        {
            var transform = Transform.CreateTranslation(v * 1000);
            // The inverse of a translation by 1000·v is a translation by −1000·v, which gives the
            // lower end.
            var ptTemp = transform.Inverse.OfPoint(p);
            var ptUp = transform.OfPoint(p);
            return Line.CreateBound(ptTemp, ptUp);
        }
        /// <summary>
        /// Reorders the list in place so that each curve's end point meets the next curve's start
        /// point within 1/16 inch, reversing curves whose end rather than start matches. A greedy
        /// search fills position i+1 from the remaining curves; if any position before the last
        /// finds no successor it throws. The gap from the last curve back to the first is not
        /// checked, and only lines and arcs can be reversed.
        /// </summary>
        public static void SortCurvesContiguous(IList<Curve> curves)
        {
            int n = curves.Count;

            for (int i = 0; i < n; ++i)
            {
                XYZ endpoint = curves[i].GetEndPoint(1);

                // The last curve has nothing after it to find, so it counts as found at once.
                bool found = (i + 1 >= n);

                for (int j = i + 1; j < n; ++j)
                {
                    double d = curves[j].GetEndPoint(0).DistanceTo(endpoint);

                    // Forward match: curve j starts where curve i ends, so it is swapped into slot
                    // i+1 unchanged.
                    if (_sixteenth > d) // gap smaller than 1/16 inch
                    {
                        if (i + 1 != j)
                        {
                            Curve tmp = curves[i + 1];
                            curves[i + 1] = curves[j];
                            curves[j] = tmp;
                        }
                        found = true;
                        break;
                    }
                    // Endpoint closest to current endpoint?
                    d = curves[j].GetEndPoint(1).DistanceTo(endpoint);

                    // Backward match: curve j ends where curve i ends, so it must be reversed
                    // before it can follow curve i.
                    if (_sixteenth > d) // gap smaller than 1/16 inch
                    {
                        if (i + 1 == j)
                        {
                            // Already in slot i+1, so only the reversed copy replaces it; no swap
                            // is needed.
                            curves[i + 1] = CreateReversedCurve(curves[j]);
                        }
                        else
                        {
                            // The displaced curve at i+1 moves to slot j and is searched again in
                            // later passes.
                            Curve tmp = curves[i + 1];
                            curves[i + 1] = CreateReversedCurve(curves[j]);

                            curves[j] = tmp;
                        }
                        found = true;
                        break;
                    }
                }

                // Reached when no remaining curve touches the end of curve i within the tolerance;
                // the list is left partly reordered.
                if (!found)
                {
                    throw new Exception("SortCurvesContiguous: non-contiguous input curves");
                }
            }
        }
        /// <summary>
        /// Returns a new curve with the same geometry and opposite direction. A line swaps its end
        /// points. An arc is rebuilt through its swapped end points and its point at normalized
        /// parameter 0.5, which lies on the arc and fixes its bulge side. Any other type throws
        /// NotImplementedException.
        /// </summary>
        private static Curve CreateReversedCurve(Curve orig)
        {
            if (!IsSupported(orig))
            {
                throw new NotImplementedException("CreateReversedCurve for type " + orig.GetType().Name);
            }

            if (orig is Line)
            {
                return Line.CreateBound(orig.GetEndPoint(1), orig.GetEndPoint(0));
            }

            if (orig is Arc)
            {
                return Arc.Create(orig.GetEndPoint(1), orig.GetEndPoint(0), orig.Evaluate(0.5, true));
            }

            // Reached only if IsSupported accepts a type that has no branch above.
            throw new Exception("CreateReversedCurve - Unreachable");
        }
        /// <summary>
        /// Lists exactly the curve types CreateReversedCurve can rebuild.
        /// </summary>
        public static bool IsSupported(Curve curve)
        {
            return (curve is Line || curve is Arc);
        }
        /// <summary>
        /// Min and Max of a BoundingBoxXYZ are in the coordinates of its own Transform. All eight
        /// corners are mapped into model space and the axis-aligned extent is taken. For Min
        /// (0,0,0), Max (1,2,0) and a 90° rotation about Z, the corners map to x in −2..0 and y in
        /// 0..1. A null box returns null.
        /// </summary>
        public static BoundingBoxXYZ BoundingBoxInModelCoordinate(BoundingBoxXYZ bbox)
        {
            if (null == bbox)
                return null;

            // Each array holds the min and max of one axis, so the indices i, j, k in 0..1 pick
            // all eight corners.
            double[] minx = { bbox.Min.X, bbox.Max.X };
            double[] miny = { bbox.Min.Y, bbox.Max.Y };
            double[] minz = { bbox.Min.Z, bbox.Max.Z };

            // Each extreme starts at the opposite limit so the first transformed corner sets it;
            // double.MinValue is the most negative double.
            double minbx = double.MaxValue, minby = double.MaxValue, minbz = double.MaxValue;

            double maxbx = double.MinValue, maxby = double.MinValue, maxbz = double.MinValue;

            for (int i = 0; i < 2; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    for (int k = 0; k < 2; k++)
                    {
                        XYZ tp = new XYZ(minx[i], miny[j], minz[k]);

                        tp = bbox.Transform.OfPoint(tp);

                        minbx = Math.Min(minbx, tp.X);
                        minby = Math.Min(minby, tp.Y);
                        minbz = Math.Min(minbz, tp.Z);

                        maxbx = Math.Max(maxbx, tp.X);
                        maxby = Math.Max(maxby, tp.Y);
                        maxbz = Math.Max(maxbz, tp.Z);
                    }
                }
            }

            // The new box is given only Min and Max, so its extent is expressed directly in model
            // coordinates.
            BoundingBoxXYZ retBbox = new BoundingBoxXYZ();
            retBbox.Max = new XYZ(maxbx, maxby, maxbz);
            retBbox.Min = new XYZ(minbx, minby, minbz);
            return retBbox;
        }
        /// <summary>
        /// Single-loop form of GetCurveLoops. Spatial elements use the IFC boundary export; site
        /// subregions and building pads use their own boundaries; levels use their geometry in the
        /// given view. Any other element uses the edges of its largest horizontal planar face. Only
        /// the first loop of each source is returned, and the caller's options are used only for
        /// the general solid path.
        /// </summary>
        public static bool GetCurveLoop(View3D view, Element zone, Options options, out CurveLoop loop)
        {
            loop = null;

            if (zone is SpatialElement spatialElement)
            {
                SpatialElementBoundaryOptions sebo = GetSpatialElementBoundaryOptions(spatialElement);
                // Rooms and spaces are forced to the Center boundary location, overriding the
                // document's area and volume setting that GetSpatialElementBoundaryOptions read;
                // areas keep the document setting.
                if (zone.Category.Id == new ElementId(BuiltInCategory.OST_Rooms)
                    || zone.Category.Id == new ElementId(BuiltInCategory.OST_MEPSpaces))
                {
                    sebo.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center;
                }

                // When boundary extraction fails for a spatial element, the method ends at the
                // final return false without trying the solid path.
                if (GetSpatialBoundaries(spatialElement, sebo, out loop))
                    return true;
            }
            else
            {
                if (zone is Autodesk.Revit.DB.Architecture.TopographySurface ts && ts.IsSiteSubRegion)
                {
                    var boundaries = ts.AsSiteSubRegion().GetBoundary();

                    // Only the first boundary loop of the subregion is kept; any further loops are
                    // discarded.
                    loop = boundaries[0];

                    return true;
                }

                if (zone is Autodesk.Revit.DB.Architecture.BuildingPad bldg)
                {
                    var boundaries = bldg.GetBoundary();

                    // As for subregions, only the first loop of the pad boundary is returned.
                    loop = boundaries[0];

                    return true;
                }

                if (zone is Autodesk.Revit.DB.Level level)
                {
                    return GetLoopFromLevel(view, level, out loop);
                }

                // General path: solids are taken from the element geometry produced with the
                // caller's options, including one level of instance geometry.
                List<Solid> solids = GetElementSolids(zone.get_Geometry(options));

                if (solids == null || solids.Count == 0)
                    return false;

                // The face chosen is the largest horizontal planar face across all solids, facing
                // either up or down.
                if (!GetHorisontalFace(solids, out PlanarFace hFace))
                    return false;

                var curveLoops = hFace.GetEdgesAsCurveLoops();

                if (curveLoops != null && curveLoops.Count > 0)
                {
                    loop = curveLoops[0];
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// Asks the IFC exporter utilities for the boundary as curve loops and returns the first
        /// one. Any exception from that call is reported as false rather than passed on, and an
        /// empty result also gives false.
        /// </summary>
        private static bool GetSpatialBoundaries(SpatialElement spatialElement, SpatialElementBoundaryOptions options, out CurveLoop loop)
        {
            loop = null;
            IList<CurveLoop> boundaries = new List<CurveLoop>();

            try
            {
                boundaries = ExporterIFCUtils.GetRoomBoundaryAsCurveLoopArray(spatialElement, options, true);
            }
            catch
            {
                return false;
            }

            if (boundaries.Count > 0)
            {
                loop = boundaries[0];
                return true;
            }

            return false;
        }
        /// <summary>
        /// Reads the level's geometry as seen in the given 3D view, including non-visible objects,
        /// and takes the first solid's first face if it is planar. The first edge loop of that face
        /// is returned. Any missing step (no geometry, no solid, no planar first face, no loops)
        /// gives false.
        /// </summary>
        private static bool GetLoopFromLevel(View3D view, Autodesk.Revit.DB.Level level, out CurveLoop loop)
        {
            loop = null;

            GeometryElement btmGeomElem = level.get_Geometry(new Options()
            {
                View = view,
                IncludeNonVisibleObjects = true,
            });
            if (null == btmGeomElem)
                return false;

            // The null-conditional chain makes btmFaces null when there is no solid or when face 0
            // is not a PlanarFace, and the check below then returns false.
            var btmFaces = (btmGeomElem.Where(t => t is Solid).FirstOrDefault() as Solid)?.Faces[0] as PlanarFace;
            var crvLps = btmFaces?.GetEdgesAsCurveLoops();

            if (null != crvLps && crvLps.Count > 0)
            {
                loop = crvLps[0];
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Returns the link instances whose linked document is loaded, whose type is not locally
        /// unloaded and whose external file reference is not reported Unloaded or NotFound.
        /// Instances whose type does not resolve to a RevitLinkType are skipped.
        /// </summary>
        public static IList<RevitLinkInstance> GetRVTLinkedInstances(Document doc)
        {
            IEnumerable<RevitLinkInstance> linkedfiles = new FilteredElementCollector(doc)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();

            IList<RevitLinkInstance> ret = new List<RevitLinkInstance>();

            foreach (var file in linkedfiles)
            {
                // A null link document means the link is not loaded in this session, so the
                // instance cannot be queried.
                if (null == file.GetLinkDocument())
                    continue;

                if (doc.GetElement(file.GetTypeId()) is RevitLinkType lType)
                {
                    if (lType.LocallyUnloaded)
                        continue;

                    // Only links held as external file references have a linked file status to
                    // check; others pass on to being added.
                    if (lType.IsExternalFileReference())
                    {
                        var s = lType.GetExternalFileReference().GetLinkedFileStatus();
                        if (s.Equals(LinkedFileStatus.Unloaded) || s.Equals(LinkedFileStatus.NotFound))
                            continue;
                    }

                    ret.Add(file);
                }
            }

            return ret;
        }

        /// <summary>
        /// Filters the current selection down to model-category elements outside
        /// InapplicableCategories. The out list is always non-null, and the result is true only
        /// when at least one element survives; an empty selection returns false at once.
        /// </summary>
        public static bool GetPickFirst(UIDocument uidoc, out List<Element> elems)
        {
            elems = new List<Element>();

            ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
            if (ids.Count == 0)
            {
                return false;
            }

            foreach (ElementId eid in ids)
            {
                Element element = uidoc.Document.GetElement(eid);
                // Elements with no category, or with an annotation or other non-model category
                // type, are dropped together with the listed inapplicable categories.
                if (element != null && element.Category != null
                    && element.Category.CategoryType == CategoryType.Model
                    && !InapplicableCategories.Contains(element.Category.Id))
                {
                    elems.Add(element);
                }
            }

            return elems.Any();
        }
        
        /// <summary>
        /// Categories that GetPickFirst rejects even when their category type is Model.
        /// </summary>
        private static List<ElementId> InapplicableCategories = new List<ElementId>
        {
            new ElementId(BuiltInCategory.OST_MEPSystemZone),
            new ElementId(BuiltInCategory.OST_DuctSystem),
            new ElementId(BuiltInCategory.OST_PipingSystem),
            new ElementId(BuiltInCategory.OST_ElectricalCircuit),
            new ElementId(BuiltInCategory.OST_RasterImages),
            new ElementId(BuiltInCategory.OST_RvtLinks),
        };

        /// <summary>
        /// Public list of built-in model categories for callers; it also contains duct systems,
        /// piping systems and electrical circuits, which GetPickFirst rejects, so being in this
        /// list does not mean a selected element is accepted there.
        /// </summary>
        public static ICollection<BuiltInCategory> ValidCategories = new List<BuiltInCategory>
        {
            BuiltInCategory.OST_AbutmentFoundations,
            BuiltInCategory.OST_AbutmentPiles,
            BuiltInCategory.OST_AbutmentWalls,
            BuiltInCategory.OST_ApproachSlabs,
            BuiltInCategory.OST_AreaRein,
            BuiltInCategory.OST_AudioVisualDevices,
            BuiltInCategory.OST_BridgeAbutments,
            BuiltInCategory.OST_BridgeArches,
            BuiltInCategory.OST_BridgeBearings,
            BuiltInCategory.OST_BridgeCables,
            BuiltInCategory.OST_BridgeDecks,
            BuiltInCategory.OST_BridgeFoundations,
            BuiltInCategory.OST_BridgeFraming,
            BuiltInCategory.OST_BridgeFramingCrossBracing,
            BuiltInCategory.OST_BridgeFramingDiaphragms,
            BuiltInCategory.OST_BridgeFramingTrusses,
            BuiltInCategory.OST_BridgeGirders,
            BuiltInCategory.OST_BridgePiers,
            BuiltInCategory.OST_BridgeTowers,
            BuiltInCategory.OST_BuildingPad,
            BuiltInCategory.OST_CableTray,
            BuiltInCategory.OST_CableTrayFitting,
            BuiltInCategory.OST_Casework,
            BuiltInCategory.OST_Ceilings,
            BuiltInCategory.OST_Columns,
            BuiltInCategory.OST_CommunicationDevices,
            BuiltInCategory.OST_Conduit,
            BuiltInCategory.OST_ConduitFitting,
            BuiltInCategory.OST_Cornices,
            BuiltInCategory.OST_Coupler,
            BuiltInCategory.OST_CurtaSystem,
            BuiltInCategory.OST_CurtainWallMullions,
            BuiltInCategory.OST_CurtainWallPanels,
            BuiltInCategory.OST_DataDevices,
            BuiltInCategory.OST_Doors,
            BuiltInCategory.OST_DuctAccessory,
            BuiltInCategory.OST_DuctCurves,
            BuiltInCategory.OST_DuctFitting,
            BuiltInCategory.OST_DuctLinings,
            BuiltInCategory.OST_DuctSystem,
            BuiltInCategory.OST_DuctInsulations,
            BuiltInCategory.OST_DuctTerminal,
            BuiltInCategory.OST_EdgeSlab,
            BuiltInCategory.OST_ElectricalCircuit,
            BuiltInCategory.OST_ElectricalEquipment,
            BuiltInCategory.OST_ElectricalFixtures,
            BuiltInCategory.OST_ElectricalPowerSource,
            BuiltInCategory.OST_Entourage,
            BuiltInCategory.OST_ExpansionJoints,
            BuiltInCategory.OST_FabricAreas,
            BuiltInCategory.OST_FabricReinforcement,
            BuiltInCategory.OST_FabricReinforcementWire,
            BuiltInCategory.OST_FabricationContainment,
            BuiltInCategory.OST_FabricationDuctwork,
            BuiltInCategory.OST_FabricationDuctworkInsulation,
            BuiltInCategory.OST_FabricationDuctworkLining,
            BuiltInCategory.OST_FabricationHangers,
            BuiltInCategory.OST_FabricationPipework,
            BuiltInCategory.OST_FabricationPipeworkInsulation,
            BuiltInCategory.OST_Fascia,
            BuiltInCategory.OST_FireAlarmDevices,
            BuiltInCategory.OST_FireProtection,
            BuiltInCategory.OST_FlexDuctCurves,
            BuiltInCategory.OST_FlexPipeCurves,
            BuiltInCategory.OST_Floors,
            BuiltInCategory.OST_FoodServiceEquipment,
            BuiltInCategory.OST_Furniture,
            BuiltInCategory.OST_FurnitureSystems,
            BuiltInCategory.OST_GenericModel,
            BuiltInCategory.OST_Gutter,
            BuiltInCategory.OST_Hardscape,
            BuiltInCategory.OST_LightingDevices,
            BuiltInCategory.OST_LightingFixtures,
            BuiltInCategory.OST_MEPAnalyticalAirLoop,
            BuiltInCategory.OST_MEPAnalyticalBus,
            BuiltInCategory.OST_MEPAnalyticalTransferSwitch,
            BuiltInCategory.OST_MEPAnalyticalWaterLoop,
            BuiltInCategory.OST_MassExteriorWall,
            BuiltInCategory.OST_MassFloor,
            BuiltInCategory.OST_MassGlazing,
            BuiltInCategory.OST_MassInteriorWall,
            BuiltInCategory.OST_MassSkylights,
            BuiltInCategory.OST_MassZone,
            BuiltInCategory.OST_MechanicalEquipment,
            BuiltInCategory.OST_MechanicalEquipmentSet,
            BuiltInCategory.OST_MedicalEquipment,
            BuiltInCategory.OST_NurseCallDevices,
            BuiltInCategory.OST_Parking,
            BuiltInCategory.OST_Parts,
            BuiltInCategory.OST_PathRein,
            BuiltInCategory.OST_PierCaps,
            BuiltInCategory.OST_PierColumns,
            BuiltInCategory.OST_PierPiles,
            BuiltInCategory.OST_PierWalls,
            BuiltInCategory.OST_PipeAccessory,
            BuiltInCategory.OST_PipeCurves,
            BuiltInCategory.OST_PipeFitting,
            BuiltInCategory.OST_PipingSystem,
            BuiltInCategory.OST_PipeInsulations,
            BuiltInCategory.OST_PlaceHolderDucts,
            BuiltInCategory.OST_PlaceHolderPipes,
            BuiltInCategory.OST_Planting,
            BuiltInCategory.OST_PlumbingFixtures,
            BuiltInCategory.OST_RailingHandRail,
            BuiltInCategory.OST_RailingSupport,
            BuiltInCategory.OST_RailingTermination,
            BuiltInCategory.OST_RailingTopRail,
            BuiltInCategory.OST_Ramps,
            BuiltInCategory.OST_Rebar,
            BuiltInCategory.OST_Roads,
            BuiltInCategory.OST_RoofSoffit,
            BuiltInCategory.OST_Roofs,
            BuiltInCategory.OST_SecurityDevices,
            BuiltInCategory.OST_Signage,
            BuiltInCategory.OST_Site,
            BuiltInCategory.OST_SpecialityEquipment,
            BuiltInCategory.OST_Sprinklers,
            BuiltInCategory.OST_Stairs,
            BuiltInCategory.OST_StairsLandings,
            BuiltInCategory.OST_StairsRailing,
            BuiltInCategory.OST_StairsRuns,
            BuiltInCategory.OST_StructConnectionAnchors,
            BuiltInCategory.OST_StructConnectionBolts,
            BuiltInCategory.OST_StructConnectionHoles,
            BuiltInCategory.OST_StructConnectionModifiers,
            BuiltInCategory.OST_StructConnectionOthers,
            BuiltInCategory.OST_StructConnectionPlates,
            BuiltInCategory.OST_StructConnectionShearStuds,
            BuiltInCategory.OST_StructConnectionWelds,
            BuiltInCategory.OST_StructConnections,
            BuiltInCategory.OST_StructuralColumns,
            BuiltInCategory.OST_StructuralFoundation,
            BuiltInCategory.OST_StructuralFraming,
            BuiltInCategory.OST_StructuralFramingSystem,
            BuiltInCategory.OST_StructuralStiffener,
            BuiltInCategory.OST_StructuralTendons,
            BuiltInCategory.OST_StructuralTruss,
            BuiltInCategory.OST_SwitchSystem,
            BuiltInCategory.OST_TelephoneDevices,
            BuiltInCategory.OST_TemporaryStructure,
            BuiltInCategory.OST_Topography,
            BuiltInCategory.OST_VerticalCirculation,
            BuiltInCategory.OST_VibrationDampers,
            BuiltInCategory.OST_VibrationIsolators,
            BuiltInCategory.OST_VibrationManagement,
            BuiltInCategory.OST_Walls,
            BuiltInCategory.OST_Windows,
            BuiltInCategory.OST_Wire,
            BuiltInCategory.OST_ZoneEquipment,
        };

        /// <summary>
        /// Each character in this string is replaced by an underscore in ReplaceIllegalCharacters;
        /// the first two characters of the literal are one escaped backslash.
        /// </summary>
        private static string illegalChars = "\\:{}[]|;<>?`~";

        //Replace illegal characters
        public static string ReplaceIllegalCharacters(string stringWithIllegalChar)
        {
            // Replacement is done one character at a time, so "A:B|C" becomes "A_B_C"; characters
            // not in the list pass through unchanged.
            string retString = stringWithIllegalChar;
            foreach (var item in illegalChars)
            {
                retString = retString.Replace(item.ToString(), "_");
            }
            return retString;
        }

        public static IEnumerable<Element> GetRooms(UIDocument uidoc, BuiltInCategory bic)
        {
            // The collector is scoped to the active graphical view, so only spatial elements
            // visible there are returned. Area > 0 drops elements whose area is zero, and the
            // Where is deferred, so the query runs again each time the result is enumerated.
            return new FilteredElementCollector(uidoc.Document, uidoc.ActiveGraphicalView.Id)
                .OfClass(typeof(SpatialElement))
                .Cast<SpatialElement>()
                .Where(t => t.Category.Id == new ElementId(bic) && t.Area > 0);
        }

        /// <summary>
        /// Collects the distinct type ids of the non-type elements visible in the view that pass
        /// the filter, and resolves each to its ElementType; ids that do not resolve to an
        /// ElementType are skipped.
        /// </summary>
        public static IEnumerable<Element> GetElementTypes(Document doc, ElementId idView, ElementMulticategoryFilter filter)
        {
            IEnumerable<ElementId> ids = new FilteredElementCollector(doc, idView)
               .WhereElementIsNotElementType()
               .WherePasses(filter)
               .Select(t => t.GetTypeId())
               .Distinct();

            List<Element> elems = new List<Element>();

            foreach (ElementId id in ids)
            {
                if (doc.GetElement(id) is ElementType et)
                {
                    elems.Add(et);
                }
            }

            return elems;
        }

        /// <summary>
        /// The category is fixed by the first selected element, in selection enumeration order,
        /// that is a room or an MEP space. Only selected spatial elements of that category with
        /// positive area are returned, so a mixed selection keeps only one of the two kinds. bic
        /// reports the chosen category and stays INVALID when none is found.
        /// </summary>
        public static bool GetPreselectRooms(UIDocument uidoc, out BuiltInCategory bic, out IEnumerable<Element> rooms)
        {
            rooms = new List<Element>();

            bic = BuiltInCategory.INVALID;

            ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
            if (!ids.Any())
            {
                return false;
            }

            // pickBic is kept apart from the out parameter bic because the lambda below captures
            // it, and an out parameter cannot be used inside a lambda.
            var pickBic = BuiltInCategory.INVALID;

            foreach (ElementId eid in ids)
            {
                Element element = uidoc.Document.GetElement(eid);
                if (element != null && element.Category != null)
                {
                    if (element.Category.Id == new ElementId(BuiltInCategory.OST_Rooms))
                    {
                        pickBic = BuiltInCategory.OST_Rooms; bic = pickBic;
                        break;
                    }
                    else if (element.Category.Id == new ElementId(BuiltInCategory.OST_MEPSpaces))
                    {
                        pickBic = BuiltInCategory.OST_MEPSpaces; bic = pickBic;
                        break;
                    }
                }
            }

            if (pickBic == BuiltInCategory.INVALID)
            {
                return false;
            }

            // Building the collector from the selected ids limits the query to the selection
            // itself; rooms is a deferred query and is re-run on each enumeration, including the
            // Any() below.
            rooms = new FilteredElementCollector(uidoc.Document, ids)
                .OfClass(typeof(SpatialElement))
                .Cast<SpatialElement>()
                .Where(t => t.Category.Id == new ElementId(pickBic) && t.Area > 0);

            return rooms.Any();

        }
        /// <summary>
        /// Same selection logic as GetPreselectRooms, but without reporting which of rooms or
        /// spaces was chosen.
        /// </summary>
        public static bool GetPreselected(UIDocument uidoc, out IEnumerable<Element> rooms)
        {
            rooms = new List<Element>();

            ICollection<ElementId> ids = uidoc.Selection.GetElementIds();
            if (!ids.Any())
            {
                return false;
            }

            BuiltInCategory pickBic = BuiltInCategory.INVALID;

            foreach (ElementId eid in ids)
            {
                Element element = uidoc.Document.GetElement(eid);
                if (element != null && element.Category != null)
                {
                    if (element.Category.Id == new ElementId(BuiltInCategory.OST_Rooms))
                    {
                        pickBic = BuiltInCategory.OST_Rooms;
                        break;
                    }
                    else if (element.Category.Id == new ElementId(BuiltInCategory.OST_MEPSpaces))
                    {
                        pickBic = BuiltInCategory.OST_MEPSpaces;
                        break;
                    }
                }
            }

            if (pickBic == BuiltInCategory.INVALID)
            {
                return false;
            }

            // Like GetPreselectRooms, the result is a deferred query over the selected ids,
            // keeping only positive-area elements of the chosen category.
            rooms = new FilteredElementCollector(uidoc.Document, ids)
                .OfClass(typeof(SpatialElement))
                .Cast<SpatialElement>()
                .Where(t => t.Category.Id == new ElementId(pickBic) && t.Area > 0);

            return rooms.Any();
        }
        /// <summary>
        /// Converts a parameter to a display-oriented value. Doubles become their unit-formatted
        /// string, element ids become the referenced element's name, and yes/no becomes 0 or 1. The
        /// Workset parameter of a workshared document becomes the workset name, other integers
        /// become an int or their formatted text, and strings are returned with null as empty. A
        /// null parameter, an unset double or an unresolved element id leaves DBNull.Value.
        /// </summary>
        public static void GetParameterValue(Document doc, Parameter para, WorksetTable wsTable, out object retValue)
        {
            retValue = DBNull.Value;

            if (null == para)
                return;

            switch (para.StorageType)
            {
                case StorageType.Double:
                    {
                        if (!para.HasValue)
                        {
                            retValue = DBNull.Value;
                            break;
                        }

                        // AsValueString applies the document's unit formatting, so the value here
                        // is a string rather than a number in internal units.
                        retValue = para.AsValueString();
                        break;
                    }
                case StorageType.ElementId:
                    {
                        ElementId pId = para.AsElementId();
                        if (pId != null)
                        {
                            Element e = doc.GetElement(pId);

                            // A referenced element that cannot be found returns early with
                            // DBNull.Value still set.
                            if (null == e)
                                return;

                            retValue = e.Name;
                        }
                        break;
                    }
                case StorageType.Integer:
                    {
                        // Any stored value other than 1 is reported as 0 for yes/no parameters.
                        if (SpecTypeId.Boolean.YesNo == para.Definition.GetDataType())
                        {
                            if (para.AsInteger() == 1)
                                retValue = 1;
                            else
                                retValue = 0;
                            break;
                        }
                        if (para.Definition.Name == "Workset" && doc.IsWorkshared)
                        {
                            // The workset name comes from the workset of the element that owns the
                            // parameter; if that workset is not found, the value falls through to
                            // the numeric handling below.
                            WorksetId wsId = doc.GetWorksetId(para.Element.Id);
                            Workset ws = wsTable.GetWorkset(wsId);
                            if (null != ws)
                            {
                                retValue = ws.Name;
                                break;
                            }
                        }
                        // Integers whose formatted text is not a number return that text; a
                        // formatted "3" instead returns the raw integer. TryParse uses the current
                        // culture, and a null formatted value ends up as an empty string.
                        if (!double.TryParse(para.AsValueString(), out double value))
                        {
                            retValue = para.AsValueString();
                            retValue = retValue ?? string.Empty;
                            break;
                        }
                        retValue = para.AsInteger();
                        break;
                    }
                case StorageType.String:
                    {
                        retValue = para.AsString();
                        retValue = retValue ?? string.Empty;
                        break;
                    }
                default:
                    // Storage types not handled above report an empty string rather than
                    // DBNull.Value.
                    retValue = string.Empty;
                    break;
            }
        }
        /// <summary>
        /// Returns raw values and reports whether the value is meaningful. Doubles stay in internal
        /// units, element ids are returned as ElementId, and yes/no, workset and integer values
        /// follow GetParameterValue's rules. False is returned for a null parameter, an unset
        /// double, a zero double or integer, an invalid id, an empty string, an unknown storage
        /// type, or a Workset parameter whose workset is not found.
        /// </summary>
        public static bool GetParameterValue2(Document doc, Parameter para, WorksetTable wsTable, out object retValue)
        {
            retValue = DBNull.Value;

            if (null == para)
                return false;

            switch (para.StorageType)
            {
                case StorageType.Double:
                    {
                        if (!para.HasValue)
                        {
                            retValue = DBNull.Value;
                            return false;
                        }

                        // 如果值等于0 返回false
                        if (para.AsDouble() == 0)
                            return false;

                        retValue = para.AsDouble();
                        return true;
                    }
                case StorageType.ElementId:
                    {
                        ElementId pId = para.AsElementId();

                        if (pId == null || pId == ElementId.InvalidElementId)
                            return false;

                        // Unlike GetParameterValue, the id itself is returned, not the name of the
                        // element it refers to.
                        retValue = para.AsElementId();
                        return true;
                    }
                case StorageType.Integer:
                    {
                        if (!para.HasValue)
                            return false;

                        // A yes/no value of 0 still returns true, because 0 is a real answer here
                        // rather than an empty value.
                        if (SpecTypeId.Boolean.YesNo == para.Definition.GetDataType())
                        {
                            if (para.AsInteger() == 0)
                                retValue = 0;
                            else
                                retValue = 1;
                            return true;
                        }

                        if (para.Definition.Name == "Workset" && doc.IsWorkshared)
                        {
                            WorksetId wsId = doc.GetWorksetId(para.Element.Id);
                            Workset ws = wsTable.GetWorkset(wsId);
                            if (null != ws)
                            {
                                retValue = ws.Name;
                                return true;
                            }
                            else
                            {
                                return false;
                            }
                        }

                        // Non-numeric formatted text is returned as a string; numeric values
                        // return the raw integer unless it is zero.
                        if (!double.TryParse(para.AsValueString(), out double value))
                        {
                            string retVal = para.AsValueString();

                            if (string.IsNullOrEmpty(retVal))
                                return false;

                            retValue = retVal;
                        }
                        else
                        {
                            if (para.AsInteger() == 0)
                                return false;

                            retValue = para.AsInteger();
                        }
                        return true;
                    }
                case StorageType.String:
                    {
                        string retVal = para.AsString();

                        if (string.IsNullOrEmpty(retVal))
                            return false;

                        retValue = retVal;
                        return true;
                    }
                default:
                    // Unknown storage types set an empty string and report false.
                    retValue = string.Empty;
                    return false;
            }
        }
        /// <summary>
        /// Resolves a parameter key on an element. −1 (BuiltInParameter.INVALID) means no
        /// parameter. Other negative keys are cast to BuiltInParameter values. Non-negative keys
        /// are element ids of a ParameterElement whose definition is looked up on the element. The
        /// result is true only when a parameter was found.
        /// </summary>
        public static bool GetParameter(Element element, long parameterKey, out Parameter parameter)
        {
            parameter = null;

            if (parameterKey == -1)
            {
                return false;
            }

            if (element == null)
            {
                return false;
            }

            // Built-in parameters have negative enum values, which is why the sign alone picks the
            // lookup.
            if (parameterKey < 0L)
            {
                BuiltInParameter parameterId = (BuiltInParameter)parameterKey;
                parameter = element.get_Parameter(parameterId);
            }
            else if (element.Document.GetElement(new ElementId(parameterKey)) is ParameterElement paraType)
            {
                // A non-negative key that does not resolve to a ParameterElement leaves parameter
                // null, so the method returns false.
                parameter = element.get_Parameter(paraType.GetDefinition());
            }

            return parameter != null;
        }
        /// <summary>
        /// Writes a value, converting it to the parameter's storage type. Strings accept an
        /// ElementId (written as the element's name), a double (written in the document's length
        /// display unit and rounded to a whole number) or anything else via ToString. Integers and
        /// doubles are taken directly or parsed from text. ElementId storage accepts only a valid,
        /// non-negative ElementId. A null value becomes an empty string, which fails the numeric
        /// parses.
        /// </summary>
        public static bool SetParameter(Parameter p, object value)
        {
            if (p == null)
                return false;

            if (value == null)
                value = string.Empty;

            if (p.StorageType == StorageType.String)
            {
                if (value is ElementId valueId)
                {
                    var uName = p.Element.Document.GetElement(valueId);
                    if (null == uName)
                        return false;

                    return SetStringParameter(uName.Name, p);
                }

                if (value is double)
                {
                    double cVal = Convert.ToDouble(value);
                    // The document's length units are used whatever the parameter's own spec; with
                    // millimetres, 3.28084 ft becomes 1000.0 and is written as "1000".
                    FormatOptions fo = p.Element.Document.GetUnits().GetFormatOptions(SpecTypeId.Length);
                    double valueMM = UnitUtils.ConvertFromInternalUnits(cVal, fo.GetUnitTypeId());
                    // Math.Round with no mode rounds halves to even, so 2.5 becomes 2.
                    valueMM = Math.Round(valueMM, 0);
                    return SetStringParameter(valueMM.ToString(), p);
                }

                return SetStringParameter(value.ToString(), p);
            }

            if (p.StorageType == StorageType.Integer)
            {
                if (value is int)
                {
                    int cVal = Convert.ToInt32(value);
                    return SetIntParameter(cVal, p);
                }
                else
                {
                    if (!int.TryParse(value.ToString(), out int cVal))
                        return false;

                    return SetIntParameter(cVal, p);
                }
            }

            if (p.StorageType == StorageType.Double)
            {
                if (value is double)
                {
                    double cVal = Convert.ToDouble(value);
                    return SetDoubleParameter(cVal, p);
                }
                else
                {
                    // Parsed doubles are stored as given, that is, as internal units.
                    if (!double.TryParse(value.ToString(), out double cVal))
                        return false;

                    return SetDoubleParameter(cVal, p);
                }
            }

            if (p.StorageType == StorageType.ElementId)
            {
                if (value is not ElementId valueId)
                    return false;

                if (valueId == ElementId.InvalidElementId)
                    return false;

                // Negative id values, which built-in categories and parameters use, are rejected.
                if (valueId.Value < 0)
                    return false;

                bool ret = false;
                // A failing Set is reported as false instead of throwing to the caller.
                try
                {
                    ret = SetElementIdParameter(valueId, p);
                }
                catch
                {
                    return false;
                }
                return ret;
            }

            return false;
        }
        /// <summary>
        /// Writes a non-empty string to the element's parameter with the given definition. It
        /// returns false when the value is empty, the definition is null, the parameter is missing,
        /// or the parameter is the built-in sheet number; otherwise it returns Parameter.Set's
        /// result.
        /// </summary>
        public static bool SetBrowserSortParameter(Element elem, Definition defBrowserSort, string BrowserSort)
        {
            if (string.IsNullOrEmpty(BrowserSort))
                return false;

            if (defBrowserSort == null)
                return false;

            Parameter pBrowserSort = elem.get_Parameter(defBrowserSort);

            //有可能会有写保护。加判断
            if (pBrowserSort == null || pBrowserSort.Id == new ElementId(BuiltInParameter.SHEET_NUMBER))
                return false;

            return pBrowserSort.Set(BrowserSort);
        }

        /// <summary>
        /// With checkWS set, writing is refused when ElementIsAvailable reports the element owned
        /// by another user or changed in central. A null value is written as an empty string, which
        /// clears the parameter.
        /// </summary>
        public static bool SetStringParameter(string value, Parameter p, bool checkWS = false)
        {
            if (p == null)
                return false;

            if (value == null)
                value = string.Empty;

            if (checkWS)
            {
                if (!ElementIsAvailable(p.Element, out string owner))
                    return false;
            }

            if (p.IsReadOnly)
                return false;

            return p.Set(value);
        }
        /// <summary>
        /// Same checks as SetStringParameter for an integer value; yes/no parameters take 0 or 1
        /// through this path.
        /// </summary>
        public static bool SetIntParameter(int value, Parameter p, bool checkWS = false)
        {
            if (p == null)
                return false;

            if (checkWS)
            {
                if (!ElementIsAvailable(p.Element, out string owner))
                    return false;
            }

            if (p.IsReadOnly)
                return false;

            return p.Set(value);
        }
        /// <summary>
        /// Same checks as SetStringParameter; the value is stored as internal units without
        /// conversion.
        /// </summary>
        public static bool SetDoubleParameter(double value, Parameter p, bool checkWS = false)
        {
            if (p == null)
                return false;

            if (checkWS)
            {
                if (!ElementIsAvailable(p.Element, out string owner))
                    return false;
            }

            if (p.IsReadOnly)
                return false;

            return p.Set(value);
        }
        /// <summary>
        /// Rejects a null or InvalidElementId value before any other check, and turns an exception
        /// from Set into false.
        /// </summary>
        public static bool SetElementIdParameter(ElementId value, Parameter p, bool checkWS = false)
        {
            if (p is null || value is null) return false;
            if (value == ElementId.InvalidElementId) return false;

            if (checkWS)
            {
                if (!ElementIsAvailable(p.Element, out string owner))
                    return false;
            }

            if (p.IsReadOnly)
                return false;

            bool ret = false;
            try
            {
                ret = p.Set(value);
            }
            catch
            {
                return false;
            }
            return ret;
        }
        /// <summary>
        /// Compares the vectors coordinate by coordinate with tolerance 1e-9, so they must have the
        /// same length. (0,0,1) and (0,0,−1) are parallel, but (0,0,2) and (0,0,1) are not.
        /// </summary>
        public static bool IsParallel(XYZ v, XYZ vCompare)
        {
            return v.IsAlmostEqualTo(vCompare, _eps) || v.IsAlmostEqualTo(vCompare.Negate(), _eps);
        }
        /// <summary>
        /// Returns the solids with a volume of at least 1e-9 from the element geometry, expanding
        /// one level of GeometryInstance through GetInstanceGeometry, which yields geometry in the
        /// instance's placed position. Nested instances inside instances and non-solid objects are
        /// not collected, and a null input gives an empty list.
        /// </summary>
        public static List<Solid> GetElementSolids(GeometryElement geomElem)
        {
            List<Solid> solids = new List<Solid>();

            if (null == geomElem)
                return solids;

            //Reset geomElem
            geomElem = geomElem.GetTransformed(Transform.Identity);

            foreach (var obj in geomElem)
            {
                // Solids found inside an instance are added to the same list as the top-level
                // solids, so callers get one flat list.
                if (obj is GeometryInstance geomInstan)
                {
                    //concat solids
                    foreach (var objInstan in geomInstan.GetInstanceGeometry())
                    {
                        if (objInstan is not Solid s)
                            continue;

                        // Empty solids, which Revit geometry often contains, are skipped through
                        // the volume test.
                        if (s == null || IsZero(s.Volume))
                            continue;

                        solids.Add(s);
                    }

                    continue;
                }

                if (obj is Solid s2)
                {
                    if (s2 == null || IsZero(s2.Volume))
                        continue;

                    solids.Add(s2);
                }
            }

            return solids;
        }

        /// <summary>
        /// 获取 填充区域 图元
        /// 是因为 填充区域 是严格的平面图元，其几何提取跟其他对象不一样
        /// </summary>
        /// <param name="geomElem"></param>
        /// <returns></returns>
        public static List<Solid> GetFilledRegionSolids(GeometryElement geomElem)
        {
            // Keeps every top-level solid with no volume test and no instance expansion, so flat
            // solids that GetElementSolids would drop are kept.
            return geomElem.Where(t => t is Solid).Cast<Solid>().ToList();
        }
        /// <summary>
        /// Copies the source item's value into the element parameter named by the target item's
        /// key, falling back to the source's key when the target key is −1. Conversions mirror
        /// SetParameter, except that element ids arrive as long values, and the worksharing check
        /// is always off.
        /// </summary>
        public static bool SetParameterItem(Element element, ZoneApp.ParameterItem pTarget, ZoneApp.ParameterItem pSource)
        {
            if (pTarget == null || pSource == null)
                return false;

            // A null source value becomes an empty string, which string parameters accept but the
            // numeric parses below reject.
            object value = pSource.Value;
            if (value == null)
                value = string.Empty;

            if (pTarget.ParameterKey == -1)
                pTarget = pSource;

            if (!GetParameter(element, pTarget.ParameterKey, out Parameter p))
                return false;

            // Read-only parameters are rejected here once, before any conversion.
            if (p.IsReadOnly)
                return false;

            if (p.StorageType == StorageType.String)
            {
                // For a string parameter, a long value is read as an element id and the element's
                // name is written; an unresolved id gives false.
                if (value is long idValue)
                {
                    var uName = element.Document.GetElement(new ElementId(idValue));
                    if (null == uName)
                        return false;

                    return SetStringParameter(uName.Name, p, false);
                }

                // Doubles are shown in the document's length display unit, rounded to a whole
                // number, as in SetParameter.
                if (value is double dValue)
                {
                    FormatOptions fo = element.Document.GetUnits().GetFormatOptions(SpecTypeId.Length);
                    double converted = UnitUtils.ConvertFromInternalUnits(dValue, fo.GetUnitTypeId());
                    converted = Math.Round(converted, 0);
                    return SetStringParameter(converted.ToString(), p, false);
                }

                return SetStringParameter(value.ToString(), p, false);
            }

            if (p.StorageType == StorageType.Integer)
            {
                if (value is int iValue)
                    return SetIntParameter(iValue, p, false);

                // The && chain makes a failed parse return false without attempting to write.
                return int.TryParse(value.ToString(), out int parsedInt) && SetIntParameter(parsedInt, p, false);
            }

            if (p.StorageType == StorageType.Double)
            {
                if (value is double dValue)
                    return SetDoubleParameter(dValue, p, false);

                return double.TryParse(value.ToString(), out double parsedDouble) && SetDoubleParameter(parsedDouble, p, false);
            }

            // Element id parameters accept only long values; a value of any other type falls
            // through to return false.
            if (p.StorageType == StorageType.ElementId && value is long idLong)
            {
                if (idLong < 0)
                    return false;

                bool ret = false;
                try
                {
                    ret = SetElementIdParameter(new ElementId(idLong), p, false);
                }
                catch
                {
                    return false;
                }
                return ret;
            }

            return false;
        }
        /// <summary>
        /// A face is vertical when its normal is horizontal, so this delegates to the XYZ test on
        /// the normal.
        /// </summary>
        public static bool IsVertical(PlanarFace f)
        {
            return IsHorizontal(f.FaceNormal);
        }
        /// <summary>
        /// Uses IsAlmostEqualTo's default tolerance rather than _eps, and accepts up or down
        /// directions.
        /// </summary>
        public static bool IsVertical(Line line)
        {
            return XYZ.BasisZ.IsAlmostEqualTo(line.Direction) || XYZ.BasisZ.IsAlmostEqualTo(line.Direction.Negate());
        }
        /// <summary>
        /// A face is horizontal when its normal points along ±Z.
        /// </summary>
        public static bool IsHorizontal(PlanarFace f)
        {
            return IsVertical(f.FaceNormal);
        }
        /// <summary>
        /// Tests only the Z component against the absolute tolerance 1e-9, so the vector's length
        /// is not taken into account.
        /// </summary>
        public static bool IsHorizontal(XYZ v)
        {
            return IsZero(v.Z);
        }
        /// <summary>
        /// A zero vector passes both this test and IsHorizontal.
        /// </summary>
        public static bool IsVertical(XYZ v)
        {
            return IsZero(v.X) && IsZero(v.Y);
        }
        public static bool IsVertical(XYZ v, double tolerance)
        {
            return IsZero(v.X, tolerance) && IsZero(v.Y, tolerance);
        }
        /// <summary>
        /// Compares only the chord between the edge's start and end (normalized parameters 0 and
        /// 1), so a curved edge with level ends counts as horizontal, and so does a closed edge.
        /// </summary>
        public static bool IsHorizontal(Edge e)
        {
            XYZ d0 = e.Evaluate(0.0);
            XYZ v = e.Evaluate(1.0) - d0;
            return IsHorizontal(v);
        }
        /// <summary>
        /// Same chord test applied to the line's two end points.
        /// </summary>
        public static bool IsHorizontal(Line l)
        {
            XYZ d0 = l.GetEndPoint(0);
            XYZ v = l.GetEndPoint(1) - d0;
            return IsHorizontal(v);
        }
        /// <summary>
        /// Absolute tolerance in internal units, used by IsZero, IsEqual, IsParallel and the solid
        /// volume test in GetElementSolids.
        /// </summary>
        public const double _eps = 1.0e-9;
        public static bool IsZero(double a)
        {
            return IsZero(a, _eps);
        }
        /// <summary>
        /// The comparison is strict, so a magnitude exactly equal to the tolerance is not zero.
        /// </summary>
        public static bool IsZero(double a, double tolerance)
        {
            return tolerance > Math.Abs(a);
        }
        public static bool IsEqual(double a, double b)
        {
            return IsZero(b - a);
        }
        /// <summary>
        /// Sets a list-style grid: no row headers, full-row selection and columns that fill the
        /// width; users cannot add, delete or resize rows, or reorder columns.
        /// </summary>
        public static void InitializeDGV(System.Windows.Forms.DataGridView dgv)
        {
            dgv.RowHeadersVisible = false;
            dgv.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dgv.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            dgv.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            dgv.AllowUserToResizeRows = false;
            dgv.AllowUserToDeleteRows = false;
            dgv.AllowUserToAddRows = false;
            dgv.AllowUserToOrderColumns = false;
        }
        /// <summary>
        /// Adds a pulldown whose internal name is a fresh GUID, so each call creates a new pulldown
        /// even with the same label. The same image and tooltip are given to the pulldown's own
        /// image and to every child button. Each dictionary entry adds one push button, with the
        /// key as its label and the value as its command type, in dictionary enumeration order.
        /// </summary>
        public static PulldownButton AddPullDownButtons(Autodesk.Revit.UI.RibbonPanel panel, Dictionary<string, Type> types, string pullDownName, object image = null, string tooltip = "")
        {
            var button = panel.AddItem(new PulldownButtonData(Guid.NewGuid().ToString(), pullDownName)) as PulldownButton;

            // Both GDI bitmaps and WPF bitmap sources are accepted; any other image object leaves
            // the button without an image.
            if (image is System.Drawing.Bitmap bitmap)
            {
                button.LargeImage = GetImageSource(bitmap);
            }
            else if (image is BitmapSource bitmapSource)
            {
                button.LargeImage = bitmapSource;
            }

            foreach (var item in types)
            {
                button.AddPushButton(CreatePushButtonData(item.Value, item.Key, image, tooltip));
            }

            return button;
        }
        /// <summary>
        /// Adds one push button bound to the given command type. The label defaults to
        /// SplitOnFirstCapital of the type name, and the internal name is a fresh GUID. The result
        /// is true when the added item is a PushButton.
        /// </summary>
        public static bool AddPushButton(Autodesk.Revit.UI.RibbonPanel panel, Type type, out PushButton pushButton, string visibleName = "", object obj = null, string tooltip = "")
        {
            if (visibleName == "")
                visibleName = SplitOnFirstCapital(type.Name);
            // Revit loads the command through the assembly path and the full class name taken from
            // the type.
            PushButtonData pushButtonData = new PushButtonData(Guid.NewGuid().ToString(), visibleName, type.Assembly.Location, type.FullName);
            pushButton = panel.AddItem(pushButtonData) as PushButton;
            pushButton.ToolTip = tooltip;
            if (obj is System.Drawing.Bitmap bitmap)
            {
                pushButton.LargeImage = GetImageSource(bitmap);
            }
            else if (obj is BitmapSource bitmapSource)
            {
                pushButton.LargeImage = bitmapSource;
            }
            return pushButton != null;
        }
        /// <summary>
        /// Builds the same button data as AddPushButton without adding it to a panel, for use
        /// inside pulldowns; the tooltip parameter is not applied here.
        /// </summary>
        public static PushButtonData CreatePushButtonData(Type type, string visibleName = "", object obj = null, string tooltip = "")
        {
            if (visibleName == "")
                visibleName = SplitOnFirstCapital(type.Name);
            PushButtonData pushButtonData = new PushButtonData(Guid.NewGuid().ToString(), visibleName, type.Assembly.Location, type.FullName);

            if (obj is System.Drawing.Bitmap bitmap)
            {
                pushButtonData.LargeImage = GetImageSource(bitmap);
            }
            else if (obj is BitmapSource bitmapSource)
            {
                pushButtonData.LargeImage = bitmapSource;
            }

            return pushButtonData;
        }

        /// <summary>
        /// GetHbitmap creates a GDI bitmap that the garbage collector does not release, so
        /// DeleteObject runs in finally once the WPF source has been created, even if the
        /// conversion throws.
        /// </summary>
        public static BitmapSource GetImageSource(System.Drawing.Bitmap image)
        {
            IntPtr hBitmap = image.GetHbitmap();
            try
            {
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        /// <summary>
        /// Native GDI call that frees the handle returned by GetHbitmap.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Splits a name into two lines at the first uppercase letter at index 3 or later; the
        /// first three characters always stay on line one. "CreateZoneCommand" gives
        /// "Create\nZoneCommand", and "ABCDef" gives "ABC\nDef". With no such capital, everything
        /// stays on line one and the result ends with "\n".
        /// </summary>
        public static string SplitOnFirstCapital(string inputString)
        {
            string firstLine = "";
            string secondLine = "";
            bool toSecondString = false;
            for (int index = 0; index < inputString.Length; ++index)
            {
                // After the split point, every remaining character goes to the second line,
                // whatever its case.
                if (toSecondString)
                    secondLine += inputString[index].ToString();
                else if (index < 3 || !char.IsUpper(inputString[index]))
                {
                    firstLine += inputString[index].ToString();
                }
                else
                {
                    secondLine += inputString[index].ToString();
                    toSecondString = true;
                }
            }
            return firstLine + "\n" + secondLine;
        }
        /// <summary>
        /// Reports whether the current user can edit the element. A non-workshared document is
        /// always available. In a workshared document the element is unavailable when it is checked
        /// out by another user, or when it was updated or deleted in the central model since the
        /// last sync. A null element gives false; owner receives the checkout owner name.
        /// </summary>
        public static bool ElementIsAvailable(Element element, out string owner)
        {
            owner = "";
            if (element == null)
                return false;
            bool isAvailable = true;
            Document doc = element.Document;
            ElementId id = element.Id;
            if (!doc.IsWorkshared)
            {
                return true;
            }
            // The checkout test and the central-update test are independent, and either one alone
            // makes the element unavailable.
            if (WorksharingUtils.GetCheckoutStatus(doc, id, out owner) == CheckoutStatus.OwnedByOtherUser)
            {
                isAvailable = false;
            }
            ModelUpdatesStatus ms = WorksharingUtils.GetModelUpdatesStatus(doc, id);
            switch (ms)
            {
                case ModelUpdatesStatus.UpdatedInCentral:
                case ModelUpdatesStatus.DeletedInCentral:
                    isAvailable = false;
                    break;
            }
            return isAvailable;
        }

        /// <summary>
        /// Clears a parameter by storage type: empty string, 0 or 0.0. The ElementId branch passes
        /// InvalidElementId to SetElementIdParameter, and an exception there becomes false.
        /// </summary>
        public static bool ReSetParameter(Parameter p)
        {
            if (p.StorageType == StorageType.String)
                return SetStringParameter(string.Empty, p);

            if (p.StorageType == StorageType.Integer)
                return SetIntParameter(0, p);

            if (p.StorageType == StorageType.Double)
                return SetDoubleParameter(0.0, p);

            if (p.StorageType == StorageType.ElementId)
            {
                try
                {
                    return SetElementIdParameter(ElementId.InvalidElementId, p);
                }
                catch
                {

                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// The supplied value is used only for string storage; integer and double parameters are
        /// still reset to zero.
        /// </summary>
        public static bool ReSetParameter(Parameter p, string value)
        {
            if (p.StorageType == StorageType.String)
                return SetStringParameter(value, p);

            if (p.StorageType == StorageType.Integer)
                return SetIntParameter(0, p);

            if (p.StorageType == StorageType.Double)
                return SetDoubleParameter(0.0, p);

            if (p.StorageType == StorageType.ElementId)
            {
                try
                {
                    return SetElementIdParameter(ElementId.InvalidElementId, p);
                }
                catch
                {

                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// Finds the panel named by defaultPanelName among the panels GetRibbonPanels returns
        /// without a tab name, and creates it when absent, so repeated calls reuse one panel.
        /// </summary>
        public static Autodesk.Revit.UI.RibbonPanel GetOrCreateRibbonPanel(UIControlledApplication uiapp)
        {
            Autodesk.Revit.UI.RibbonPanel panel = uiapp.GetRibbonPanels()
                .Where(t => t.Name == defaultPanelName).FirstOrDefault();

            if (null == panel)
            {
                panel = uiapp.CreateRibbonPanel(defaultPanelName);
            }

            return panel;
        }
        /// <summary>
        /// Same lookup-or-create as the overload above, with a caller-supplied panel name.
        /// </summary>
        public static Autodesk.Revit.UI.RibbonPanel GetOrCreateRibbonPanel(UIControlledApplication uiapp, string panelName)
        {
            Autodesk.Revit.UI.RibbonPanel panel = uiapp.GetRibbonPanels()
                .Where(t => t.Name == panelName).FirstOrDefault();

            if (null == panel)
            {
                panel = uiapp.CreateRibbonPanel(panelName);
            }

            return panel;
        }
        public static Autodesk.Revit.UI.RibbonPanel GetOrCreateRibbonPanel(UIControlledApplication uiapp, string tabName, string panelName)
        {
            // The tab must exist before a panel can be created on it, so it is ensured first.
            GetOrCreateTab(uiapp, tabName);

            Autodesk.Revit.UI.RibbonPanel panel = uiapp.GetRibbonPanels(tabName)
                .Where(t => t.Name == panelName).FirstOrDefault();

            if (null == panel)
            {
                panel = uiapp.CreateRibbonPanel(tabName, panelName);
            }

            return panel;
        }
        /// <summary>
        /// Looks for the tab by title through the AdWindows ribbon, which also lists tabs Revit's
        /// API does not return, and creates it through the Revit API when absent. The result is
        /// false on both paths.
        /// </summary>
        public static bool GetOrCreateTab(UIControlledApplication uiapp, string tabName)
        {
            RibbonTab tab = ComponentManager.Ribbon.Tabs.Where(t => t.Title == tabName).FirstOrDefault();

            if (null == tab)
            {
                uiapp.CreateRibbonTab(tabName);
            }

            return false;
        }

        /// <summary>
        /// Name of the panel used by the GetOrCreateRibbonPanel overload that takes no panel name.
        /// </summary>
        private static readonly string defaultPanelName = "[X]LAB";
        
        #region

        /// <summary>
        /// 获取 水平面
        /// </summary>
        /// <param name="solid"></param>
        /// <param name="face"></param>
        /// <returns></returns>
        public static bool GetHorisontalFace(Solid solid, out PlanarFace face)
        {
            // Returns the largest-area planar face whose normal is vertical, facing up or down.
            // For a slab whose top and bottom have equal area, the stable ordering keeps whichever
            // comes first in the solid's face order.
            face = null;

            // Non-planar faces cannot be tested by normal and are excluded here.
            var faces = from elem in solid.Faces.Cast<Face>()
                        where elem is PlanarFace
                        select elem as PlanarFace;

            var comparerFaces = from elem in faces
                                where XUtils.IsHorizontal(elem)
                                orderby elem.Area descending
                                select elem;

            if (comparerFaces.Count() == 0)
                return false;

            face = comparerFaces.ElementAt(0);

            return true;
        }
        /// <summary>
        /// Takes the best horizontal face of each solid, then the largest of those; solids with no
        /// horizontal planar face are ignored, and the result is false only when none has one.
        /// </summary>
        public static bool GetHorisontalFace(IEnumerable<Solid> solids, out PlanarFace face)
        {
            face = null;

            List<PlanarFace> faces = new List<PlanarFace>();

            foreach (var s in solids)
            {
                if (GetHorisontalFace(s, out PlanarFace pf))
                {
                    faces.Add(pf);
                }
            }

            if (faces.Count == 0)
                return false;

            var f = from elem in faces
                    orderby elem.Area descending
                    select elem;

            face = f.ElementAt(0);

            return true;
        }
        

        /// <summary>
        /// 获取 CurveLoop 大致范围的 BoundingBox
        /// </summary>
        /// <param name="loop"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public static BoundingBoxXYZ GetCurveLoopBounds(CurveLoop loop, double height = 0.0)
        {
            // The box spans the min and max of each coordinate over the points; height is added
            // only to the top Z, so a flat loop at z = 10 with height 3 gives a Z range of 10 to
            // 13.
            var pts = loop.ToPoints();

            var minx = from t in pts select t.X;
            var miny = from t in pts select t.Y;
            var minz = from t in pts select t.Z;

            var ox = from t in minx orderby t ascending select t;
            var oy = from t in miny orderby t ascending select t;
            var oz = from t in minz orderby t ascending select t;

            var minbx = ox.First();
            var minby = oy.First();
            var minbz = oz.First();

            var maxbx = ox.Last();
            var maxby = oy.Last();
            var maxbz = oz.Last() + height;

            XYZ ptMin = new XYZ(minbx, minby, minbz);
            XYZ ptMax = new XYZ(maxbx, maxby, maxbz);

            BoundingBoxXYZ ret = new BoundingBoxXYZ();
            ret.Min = ptMin;
            ret.Max = ptMax;
            return ret;
        }

        /// <summary>
        /// 获取 某些图元的 CurveLoops
        /// </summary>
        /// <param name="view"></param>
        /// <param name="zone"></param>
        /// <param name="options"></param>
        /// <param name="loops"></param>
        /// <returns></returns>
        public static bool GetCurveLoops(View3D view, Element zone, Options options, out IList<CurveLoop> loops)
        {
            // Multi-loop form of GetCurveLoop. Spatial elements return every boundary loop;
            // subregions and pads return their full boundary lists; a level returns its single
            // loop. An element whose runtime type is named FilledRegion is read through
            // GetFilledRegionSolids and needs exactly one solid. Other elements return all edge
            // loops of their largest horizontal face.
            loops = new List<CurveLoop>();

            if (zone is SpatialElement spatialElement)
            {
                SpatialElementBoundaryOptions sebo = GetSpatialElementBoundaryOptions(spatialElement);

                if (zone.Category.Id == new ElementId(BuiltInCategory.OST_Rooms)
                    || zone.Category.Id == new ElementId(BuiltInCategory.OST_MEPSpaces))
                {
                    // As in GetCurveLoop, rooms and spaces use Center boundaries while areas keep
                    // the document's setting.
                    sebo.SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Center;
                }

                if (GetSpatialBoundaries(spatialElement, sebo, out loops))
                    return true;
            }
            else
            {
                if (zone is Autodesk.Revit.DB.Architecture.TopographySurface ts && ts.IsSiteSubRegion)
                {
                    var ss = ts.AsSiteSubRegion();
                    loops = ss.GetBoundary();
                    return true;
                }

                if (zone is Autodesk.Revit.DB.Architecture.BuildingPad bldg)
                {
                    loops = bldg.GetBoundary();
                    return true;
                }

                if (zone is Autodesk.Revit.DB.Level level)
                {
                    // A level whose loop cannot be read falls through to the final return false
                    // with loops still empty.
                    if (GetLoopFromLevel(view, level, out CurveLoop loop))
                    {
                        loops.Add(loop);
                        return true;
                    }
                }
                else if (zone.GetType().Name == "FilledRegion")
                {
                    //Get all the solids
                    List<Solid> filledRegionSolids = GetFilledRegionSolids(zone.get_Geometry(options));

                    // Regions yielding zero or several solids are not handled and return false.
                    if (filledRegionSolids.Count == 1)
                    {
                        if (!GetHorisontalFace(filledRegionSolids, out PlanarFace hFace))
                            return false;

                        loops = hFace.GetEdgesAsCurveLoops();

                        if (loops != null && loops.Count > 0)
                        {
                            return true;
                        }
                    }
                }
                else
                {
                    List<Solid> solids = GetElementSolids(zone.get_Geometry(options));

                    if (solids == null || solids.Count == 0)
                        return false;

                    if (!GetHorisontalFace(solids, out PlanarFace hFace))
                        return false;

                    // All edge loops of the face are returned, so openings in that face come back
                    // as extra loops.
                    loops = hFace.GetEdgesAsCurveLoops();

                    if (loops != null && loops.Count > 0)
                    {
                        return true;
                    }
                }
            }

            return false;
        }
        /// <summary>
        /// All-loops form of the boundary call; an exception, a null result or an empty result
        /// gives false.
        /// </summary>
        private static bool GetSpatialBoundaries(SpatialElement spatialElement, SpatialElementBoundaryOptions options, out IList<CurveLoop> boundaries)
        {
            boundaries = new List<CurveLoop>();

            try
            {
                boundaries = ExporterIFCUtils.GetRoomBoundaryAsCurveLoopArray(spatialElement, options, true);
            }
            catch
            {
                return false;
            }

            if (boundaries == null || boundaries.Count == 0)
                return false;

            return true;
        }
        /// <summary>
        /// Starts from the Finish boundary location and, for a room, area or space, replaces it
        /// with the location the document's area and volume settings give for that element type. A
        /// null element or another spatial type keeps Finish.
        /// </summary>
        public static SpatialElementBoundaryOptions GetSpatialElementBoundaryOptions(SpatialElement spatialElement)
        {
            SpatialElementBoundaryOptions options = new SpatialElementBoundaryOptions()
            {
                SpatialElementBoundaryLocation = SpatialElementBoundaryLocation.Finish
            };

            if (null == spatialElement)
                return options;

            // The Room default is overwritten in each accepted branch; any other type returns
            // early and never reaches the settings lookup.
            SpatialElementType type = SpatialElementType.Room;
            if (spatialElement is Room)
            {
                type = SpatialElementType.Room;
            }
            else if (spatialElement is Area)
            {
                type = SpatialElementType.Area;
            }
            else if (spatialElement is Space)
            {
                type = SpatialElementType.Space;
            }
            else
            {
                return options;
            }

            // The settings are read per document, so elements from linked documents use their own
            // document's setting.
            AreaVolumeSettings areaSettings = AreaVolumeSettings.GetAreaVolumeSettings(spatialElement.Document);
            if (null != areaSettings)
            {
                options.SpatialElementBoundaryLocation = areaSettings.GetSpatialElementBoundaryLocation(type);
            }
            return options;
        }
        #endregion
    }
}
