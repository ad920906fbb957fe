/*
 * Assigns zone values to model elements by testing which zone boundary each element sits inside.
 * Init resolves the zone document (a Revit link or the host itself), collects the zone elements
 * and the target elements, and returns false on the first failed check. Execute then calls
 * ExecuteZone once per iteration inside one transaction group, widening the boundary offset each
 * pass, and resets the parameters of elements that never matched to "NoValue". ExecuteZone builds
 * zone geometry through GetZoneData and GetZoneHeight, writes each zone's values to the elements
 * inside it, and grows ExclusionFilter so that a matched element is not claimed again.
 * InitVisualize and Visualize reuse the same geometry to draw each zone as a mass DirectShape.
 */
using System;
using System.Linq;
using System.Diagnostics;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Mechanical;
using ZoneApp;
using XZone;

namespace ZoneApp
{
    /// <summary>
    /// Holds its state in properties that Init or InitVisualize fill in, so one of those must
    /// return true before Execute or Visualize runs.
    /// </summary>
    class SpatialDivisionCalculatorNew
    {
        /// <summary>
        /// Host document: target elements are collected here and every transaction runs here.
        /// </summary>
        Document ElemDoc { get; set; }
        /// <summary>
        /// Document that holds the zones: the linked document when ZoneSettings.LinkId names a link
        /// instance, otherwise the same document as ElemDoc.
        /// </summary>
        Document ZoneDoc { get; set; }

        ZoneStorageEx ZoneSettings { get; set; }
        Element ElemSource { get; set; }
        ExclusionFilter ExclusionFilter { get; set; }
        IList<Element> ZoneElements { get; set; }
        /// <summary>
        /// Ids of the zone elements; they seed ExclusionFilter so that zones are never treated as
        /// targets.
        /// </summary>
        List<ElementId> AllZoneIds { get; set; } = new List<ElementId>();

        ElementMulticategoryFilter CategoryTargetFilter { get; set; }
        ElementLogicalFilter ElemLogicFilter { get; set; }
        /// <summary>
        /// Elements preselected by the caller; when non-empty they replace the filter-based element
        /// set in ExecuteZone and in the final reset.
        /// </summary>
        List<Element> PickFirst { get; set; } = new List<Element>();

        FilteredElementCollector AllElemsInFilter { get; set; }
        BuiltInCategory ZoneCategory { get; set; }
        View3D LevelView { get; set; }
        /// <summary>
        /// Maps zone-document coordinates into host coordinates; it stays Identity when the zones
        /// are in the host document.
        /// </summary>
        Transform LinkTransform { get; set; } = Transform.Identity;
        LevelUtil LevelUtil { get; set; }
        /// <summary>
        /// When true, Notify shows nothing and failures reach the caller only through return values
        /// and ReportData.
        /// </summary>
        bool RunSilent { get; set; }

        PointInPoly PointInPoly = new PointInPoly();
        /// <summary>
        /// Collects report lines across Init and every Execute iteration; ExecuteZone also removes
        /// duplicate lines from it.
        /// </summary>
        public List<String> ReportData = new List<string>();

        List<ViewType> ViewTypeForDetail = new List<ViewType>()
        {
            ViewType.FloorPlan,
            ViewType.CeilingPlan,
            ViewType.EngineeringPlan,
            ViewType.AreaPlan
        };

        /// <summary>
        /// Only stores its arguments; nothing is resolved or validated until Init or InitVisualize
        /// is called.
        /// </summary>
        public SpatialDivisionCalculatorNew(
            Document activeDoc,
            ZoneStorageEx zoneSettings,
            List<Element> pickFirst,
            bool runSilent)
        {
            ElemDoc = activeDoc;
            ZoneSettings = zoneSettings;
            PickFirst = pickFirst;
            RunSilent = runSilent;
        }

        /// <summary>
        /// Shows a task dialog unless RunSilent is set, so callers must still check the return
        /// value after a failure.
        /// </summary>
        private void Notify(string message)
        {
            if (RunSilent) { return; }
            Autodesk.Revit.UI.TaskDialog.Show("Zone Division", message);
        }

        #region INIT

        #region EXECUTE
        /// <summary>
        /// Prepares every piece of state Execute needs and returns false on the first failed check.
        /// The order matters: the zone document and LinkTransform must exist before GetZones, the
        /// zone ids must exist before ExclusionFilter, and ExclusionFilter must exist before the
        /// element collector is built.
        /// </summary>
        public bool Init()
        {
            // A LinkId that resolves to something other than a RevitLinkInstance, or to nothing,
            // falls through to the host-document branch.
            RevitLinkInstance linkInst = ElemDoc.GetElement(new ElementId(ZoneSettings.LinkId)) as RevitLinkInstance;
            if (linkInst != null)
            {
                ZoneDoc = linkInst.GetLinkDocument();

                if (ZoneDoc == null)
                {
                    this.Notify($"Could not get link document for {linkInst.Name}.");
                    return false;
                }

                if (!ZoneDoc.IsLinked)
                {
                    this.Notify("The linked document is not linked.");
                    return false;
                }

                LinkTransform = linkInst.GetTotalTransform();
            }
            else
            {
                ZoneDoc = ElemDoc;
                LinkTransform = Transform.Identity;
            }

            // Zones are collected with filter settings stored in the host, but the query runs in
            // ZoneDoc, so ZoneDoc must be set first.
            ZoneElements = GetZones(linkInst);
            AllZoneIds = ZoneElements.Select(t => t.Id).ToList();

            if (AllZoneIds.Count == 0)
            {
                this.Notify($"No valid zones defined in filter");
                return false;
            }

            ExclusionFilter = new ExclusionFilter(AllZoneIds);

            if (ZoneSettings.RowData.Count == 0)
            {
                this.Notify($"Zone parameters not selected");
                return false;
            }

            // The category of the first zone decides the mode for all zones, so the zone filter is
            // expected to yield a single category.
            ZoneCategory = (BuiltInCategory)ZoneElements.First().Category.Id.Value;

            LevelUtil = new LevelUtil(ZoneDoc, ZoneCategory);

            // Level zones have no boundary of their own; their outlines come from geometry in a 3D
            // view, so a usable view and a solid for every level are checked up front.
            if (ZoneCategory == BuiltInCategory.OST_Levels)
            {
                LevelUtil.Levels = ZoneElements.Cast<Level>().OrderBy(t => t.ProjectElevation).ToList();

                // make sure we have a suitable 3D view for Level geometry
                if (!GetValid3DView(ZoneDoc, LevelUtil.Levels, out View3D view))
                {
                    this.Notify($"Could not find suitable 3D view for Level geometry in the Zone project.");
                    return false; // NO 3D view
                }

                LevelView = view;

                foreach (Level level in LevelUtil.Levels)
                {
                    // make sure we have valid solids from the 3D view geometry
                    GeometryElement geOptOut = level.get_Geometry(new Options
                    {
                        View = LevelView,
                        IncludeNonVisibleObjects = true
                    });

                    if (geOptOut == null)
                    {
                        Notify($"Could not get geometry for Level {level.Name}.");
                        return false;
                    }

                    // Only the presence of a solid is checked; the pattern variable is not used
                    // afterwards.
                    if (geOptOut.Where(t => t is Solid).FirstOrDefault() is not Solid solids)
                    {
                        Notify($"Could not get solid from Level {level.Name}.");
                        return false;
                    }
                }
            }

            // The element source must be a ParameterFilterElement; any other element, or none,
            // ends Init with "Unsupported element source".
            ElemSource = ElemDoc.GetElement(new ElementId(ZoneSettings.ElementFilter));

            if (ElemSource is ParameterFilterElement elemFilter)
            {
                // Only a logical filter is kept. If the stored filter is some other kind, the cast
                // yields null and the collector narrows by categories alone.
                ElemLogicFilter = elemFilter.GetElementFilter() as ElementLogicalFilter;


                ICollection<ElementId> categoryIds = elemFilter.GetCategories();
                if (categoryIds == null || categoryIds.Count == 0)
                {
                    this.Notify($"No valid categories defined in filter");
                    return false;
                }

                CategoryTargetFilter = new ElementMulticategoryFilter(categoryIds);

                // Builds the set of target elements: instances only, never a zone, limited to the
                // filter's categories. Execute later uses it to count the elements that stay
                // unmatched.
                AllElemsInFilter = new FilteredElementCollector(ElemDoc)
                    .WhereElementIsNotElementType()
                    .WherePasses(ExclusionFilter)
                    .WherePasses(CategoryTargetFilter);

                if (ElemLogicFilter != null)
                {
                    AllElemsInFilter.WherePasses(ElemLogicFilter);
                }
            }
            else
            {
                this.Notify($"Unsupported element source");
                return false;
            }

            // Count() runs the collector; an empty result means there is nothing to assign.
            if (AllElemsInFilter.Count() == 0)
            {
                this.Notify($"No valid elements defined");
                return false;
            }

            // Elements in model groups can only take per-instance values for parameters that may
            // vary between groups, so those parameters are checked and switched on when any target
            // element is grouped.
            IEnumerable<Element> filterForGrouped = AllElemsInFilter.Where(t => t.GroupId != ElementId.InvalidElementId);
            var firstElement = AllElemsInFilter.FirstElement();

            if (filterForGrouped.Count() > 0)
            {
                List<InternalDefinition> varyBetweenGroup = new List<InternalDefinition>();

                // For each row the target parameter is used, or the source parameter when the
                // target key is -1, which is the same choice the write and reset steps make.
                for (int i = 0; i < ZoneSettings.RowData.Count; i++)
                {
                    ParameterItem pI = ZoneSettings.RowData[i].Target;
                    if (pI.ParameterKey == -1)
                    {
                        pI = ZoneSettings.RowData[i].Source;
                    }

                    // Keys below -1 are BuiltInParameter values, read through the first collected
                    // element. Keys of 0 or more are ids of ParameterElements in the host
                    // document.
                    if (pI.ParameterKey < -1)
                    {
                        BuiltInParameter BIP = (BuiltInParameter)pI.ParameterKey;
                        if (firstElement.get_Parameter(BIP)?.Definition is InternalDefinition defI)
                        {
                            if (!defI.VariesAcrossGroups)
                            {
                                varyBetweenGroup.Add(defI);
                            }
                        }
                    }
                    else
                    {
                        InternalDefinition defNoBIP = (ElemDoc.GetElement(new ElementId(pI.ParameterKey)) as ParameterElement).GetDefinition();
                        if (!defNoBIP.VariesAcrossGroups)
                        {
                            varyBetweenGroup.Add(defNoBIP);
                        }
                    }
                }


                if (varyBetweenGroup.Count() > 0)
                {
                    List<string> repportMessages = new List<string>();

                    // Each parameter is switched in its own transaction, so one failure does not
                    // undo the others. A failure is only logged here and is reported after the
                    // loop.
                    for (int i = 0; i < varyBetweenGroup.Count; i++)
                    {
                        using (Transaction tx = new Transaction(ElemDoc, "set_varies"))
                        {
                            tx.Start();
                            try
                            {
                                varyBetweenGroup[i].SetAllowVaryBetweenGroups(ElemDoc, true);
                                ReportData.Add($"VaryBetweenGroups was enabled on parameter: {varyBetweenGroup[i].Name}");
                            }
                            catch
                            {
                                repportMessages.Add($"Parameter: {varyBetweenGroup[i].Name}");
                            }
                            tx.Commit();
                        }
                    }

                    // If any parameter could not be made variable, the names go to ReportData and
                    // Init fails, so Execute never writes values that grouped elements would
                    // reject.
                    if (repportMessages.Count > 0)
                    {
                        ReportData.Add("_");
                        ReportData.Add("The following parameters cannot be used when you have grouped elements:");
                        ReportData.AddRange(repportMessages);

                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Runs up to ZoneSettings.Iterations passes of ExecuteZone, resets the leftovers, and
        /// reports the counts. Every change happens inside one transaction group that is
        /// assimilated only on success.
        /// </summary>
        public void Execute()
        {
            string errorMsg = "";
            List<ElementId> elementsRemaining = new List<ElementId>();
            // The progress maximum is the zone count; each ExecuteZone pass advances the bar once
            // per zone in GetZoneData and once per usable zone afterwards.
            using (ProgressDialog progress = new
                ProgressDialog("3D Zone Division", "Analyze 3D Zones", 0, 1, ZoneElements.Count(), false, true))
            {
                progress.RunDialog();

                Stopwatch sw = new Stopwatch();
                sw.Start();

                List<ElementId> isDone = new List<ElementId>();

                try
                {
                    using (var tg = new TransactionGroup(ElemDoc, "Zone Division"))
                    {
                        tg.Start();

                        // The first pass uses no offset. Each later pass adds ZoneSettings.Offset
                        // once more, so with an Offset of d the passes run at 0, d, 2d and so on.
                        double offset = 0;

                        for (int i = 0; i < ZoneSettings.Iterations; i++)
                        {
                            // isDone is passed by reference and only grows, so elements matched in
                            // an earlier pass stay counted; ExclusionFilter also keeps them out of
                            // later passes.
                            elementsRemaining = ExecuteZone(progress, offset, LinkTransform, ReportData, ref isDone);

                            ReportData.Add("###" + GetNumberText(i) + " iteration");

                            ReportData.Add($"{isDone.Count().ToString()} elements inside, {elementsRemaining.Count().ToString()} elements outside.");

                            // Stops early once every target element has found a zone.
                            if (!elementsRemaining.Any()) { break; }
                            offset += ZoneSettings.Offset;
                        }

                        // isDone can hold the same id several times, once for each zone or pass
                        // that matched it, so both lists are deduplicated before counting and
                        // resetting.
                        isDone = isDone.Distinct().ToList();
                        elementsRemaining = elementsRemaining.Distinct().ToList();

                        // With a preselection the leftovers are the picked elements that were
                        // never matched, not the whole filter result.
                        if (PickFirst.Any())
                        {
                            elementsRemaining = PickFirst.Select(t => t.Id).Except(isDone).ToList();
                        }

                        // Every leftover element gets "NoValue" in each configured parameter.
                        // Excluded elements are skipped, and elements reported as unavailable are
                        // logged with the value returned by ElementIsAvailable.
                        using (var tx = new Transaction(ElemDoc, "Reset"))
                        {
                            tx.Start();
                            foreach (ElementId id in elementsRemaining)
                            {
                                Element remElem = ElemDoc.GetElement(id);

                                if (XUtils.IsExcluded(remElem))
                                    continue;

                                if (!XUtils.ElementIsAvailable(remElem, out string result))
                                {
                                    ReportData.Add($"Element {remElem.Id.ToString()} is occupied by {result}");
                                    continue;
                                }

                                // Uses the same target-else-source choice as ExecuteZone, so the
                                // reset writes to the parameter that a match would have set.
                                for (int s = 0; s < ZoneSettings.RowData.Count; s++)
                                {
                                    ParameterItem pI = ZoneSettings.RowData[s].Target;
                                    if (pI.ParameterKey == -1)
                                    {
                                        pI = ZoneSettings.RowData[s].Source;
                                    }

                                    if (GetParameter(remElem, pI.ParameterKey, out Parameter para))
                                    {
                                        XUtils.ReSetParameter(para, "NoValue");
                                    }
                                }
                            }

                            tx.Commit();
                        }

                        ReportData.Add("### Result after last iteration");
                        if (elementsRemaining.Count() > 0)
                        {
                            ReportData.Add($"{elementsRemaining.Count().ToString()} elements did not find any zone and target parameters was reset to \"NoValue\"");
                        }
                        else
                        {
                            ReportData.Add("All elements found a zone.");
                        }
                        // Merges every transaction of the run, including the one per pass and the
                        // reset, into one undoable entry.
                        tg.Assimilate();
                    }
                }
                catch (Exception ex)
                {
                    // An exception leaves the group unassimilated, so disposing it discards every
                    // change of the run; the timing line is not added in this case.
                    this.Notify(ex.Message + Environment.NewLine + errorMsg);
                    progress?.CloseIt();
                    return;
                }
                finally
                {
                    progress?.CloseIt();
                }

                sw.Stop();

                // The time is formatted with the invariant culture, so the decimal separator is
                // always a dot, for example "12.345 seconds to process".
                string tsMessage = sw.Elapsed.TotalSeconds.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " seconds to process";
                this.ReportData.Add(tsMessage);
            }
        }

        /// <summary>
        /// Turns the stored zone filter into an ElementFilter that works in ZoneDoc and collects
        /// the matching zones. Returns an empty list when the filter id is -1, does not resolve, or
        /// is not a ParameterFilterElement.
        /// </summary>
        private List<Element> GetZones(RevitLinkInstance rli)
        {
            if (ZoneSettings.ZoneFilter == -1) { return new List<Element>(); }

            ElementFilter elemFilter = null;
            // The filter element is read from the host document even when the zones live in a
            // link.
            Element zonesources = ElemDoc.GetElement(new ElementId(ZoneSettings.ZoneFilter));

            if (zonesources == null) { return new List<Element>(); }
            ICollection<ElementId> ids = new List<ElementId>();

            LinkedElementFilterUtil lef = new LinkedElementFilterUtil(ElemDoc, ZoneDoc);

            ElementMulticategoryFilter categoryFilter = null;
            if (zonesources is ParameterFilterElement parameterFilter)
            {
                ids = parameterFilter.GetCategories();

                ElementFilter elFilter = parameterFilter.GetElementFilter();

                // Without a link, the filter's own rules are combined with its categories, or the
                // categories alone are used when the filter has no rules.
                if (rli == null)
                {
                    categoryFilter = new ElementMulticategoryFilter(ids);

                    if (elFilter != null)
                    {
                        elemFilter = new LogicalAndFilter(elFilter, categoryFilter);
                    }
                }
                else
                {
                    // For a link, the rules are rebuilt for the linked document first. If that
                    // fails, no category filter is set either, and the result is an empty zone
                    // list.
                    if (lef.GetLinkedElementsByFilter(elFilter, out ElementLogicalFilter elFilterLink))
                    {
                        categoryFilter = new ElementMulticategoryFilter(ids);
                        if (elFilterLink != null)
                            elemFilter = new LogicalAndFilter(elFilterLink, categoryFilter);
                    }
                }
            }

            // Falls back to categories only; when this is still null, the overload below returns
            // an empty list.
            if (elemFilter is null) { elemFilter = categoryFilter; }

            return GetZones(ZoneDoc, elemFilter);
        }

        /// <summary>
        /// Collects instances that pass the filter, then drops zones that cannot give a usable
        /// boundary: zero-area rooms, areas and spaces, MEP systems, materials, elements in a
        /// non-primary design option, and elements whose exclusion flag is 1.
        /// </summary>
        private List<Element> GetZones(Document doc, ElementFilter filter)
        {
            if (filter == null) { return new List<Element>(); }

            var list = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .WherePasses(filter)
                .ToList();

            List<Element> retElems = new List<Element>();

            foreach (Element element in list)
            {
                // A zero area is treated as unplaced, which also covers spatial elements that
                // exist but enclose nothing.
                if (IsUnplacedSpatialElement(element))
                    continue;

                if ((element is Autodesk.Revit.DB.MEPSystem) ||
                    (element is Autodesk.Revit.DB.Material))
                    continue;

                // Elements outside any design option have a null DesignOption and are kept.
                if (element.DesignOption != null)
                {
                    if (!element.DesignOption.IsPrimary) { continue; }
                }

                // The flag is a shared parameter found by GUID; elements without that parameter
                // are kept.
                var para = element.get_Parameter(LocalParamUtil.guidExcludeElement);
                if (para != null && para.AsInteger() == 1) { continue; }

                retElems.Add(element);
            }

            return retElems;
        }

        /// <summary>
        /// Compares the area to exactly zero, so any positive area, however small, counts as
        /// placed.
        /// </summary>
        private bool IsUnplacedSpatialElement(Element e)
        {
            if (e is Autodesk.Revit.DB.Architecture.Room room)
                return room.Area == 0;

            if (e is Autodesk.Revit.DB.Area area)
                return area.Area == 0;

            if (e is Autodesk.Revit.DB.Mechanical.Space space)
                return space.Area == 0;

            return false;
        }

        /// <summary>
        /// Turns a zero-based pass index into a word for the report; from index 10 on, the plain
        /// number is used, so pass 11 reads "10 iteration".
        /// </summary>
        private string GetNumberText(int i)
        {
            switch (i)
            {
                case 0: return "First";
                case 1: return "Second";
                case 2: return "Third";
                case 3: return "Fourth";
                case 4: return "Fifth";
                case 5: return "Sixth";
                case 6: return "Seventh";
                case 7: return "Eight";
                case 8: return "Nineth";
                case 9: return "Tenth";
                default: return i.ToString();
            }
        }
        #endregion

        #region METHODS
        /// <summary>
        /// Runs one pass: builds the zone geometry at the given offset, then for each zone finds
        /// the remaining elements whose test point lies inside it and copies the zone's parameter
        /// values onto them. Returns the ids from AllElemsInFilter that are not yet in isDone.
        /// link_transform is not read; GetZoneData applies LinkTransform itself.
        /// </summary>
        internal List<ElementId> ExecuteZone(
            ProgressDialog progressDialog,
            double offset,
            Transform link_transform,
            List<String> reportData,
            ref List<ElementId> isDone)

        {
            // An empty result, including a cancel during geometry building, ends the pass without
            // changes and returns everything not yet matched.
            List<ZoneData> ZoneData = GetZoneData(ElemDoc, progressDialog, offset, reportData);
            if (!ZoneData.Any()) { return AllElemsInFilter.Select(t => t.Id).Except(isDone).Distinct().ToList(); }

            // Non-level zones are ordered by the area of their first loop, smallest first, so
            // nested or overlapping zones are claimed by the tightest one. Once a zone claims an
            // element, the exclusion filter hides it from the larger zones that follow.
            if (ZoneData[0].Zone is not Level)
            {
                ZoneData = ZoneData.OrderBy(t => t.ZoneBoundaries.ElementAt(0).Area()).ToList();
            }

            // Removes duplicate report lines in place, which keeps the list short when the same
            // geometry warning repeats on every pass.
            List<string> distinctReport = reportData.Distinct().ToList();
            reportData.Clear();
            reportData.AddRange(distinctReport);

            if (ZoneData.Count == 0)
            {
                this.Notify("Could not get valid zones. This might be due to invalid geometry or no zone value");
                return new List<ElementId>();
            }

            #region zone iteration
            using (Transaction t = new Transaction(ElemDoc, "Calculate Zone Divisions"))
            {
                t.Start();
                var worksetTable = ElemDoc.GetWorksetTable();

                for (int i = 0; i < ZoneData.Count; i++)
                {
                    // Cancelling rolls back this pass's writes and returns at once; the caller
                    // still logs the pass and may start the next one.
                    if (progressDialog.CancelPending)
                    {
                        progressDialog.CloseIt();
                        t.RollBack();
                        return AllElemsInFilter.Select(s => s.Id).Except(isDone).Distinct().ToList();
                    }
                    progressDialog.ProgressIncrement(1, true);

                    BoundingBoxIsInsideFilter inFilter = new BoundingBoxIsInsideFilter(ZoneData[i].Outline, ElemDoc.Application.ShortCurveTolerance);
                    BoundingBoxIntersectsFilter notoutFilter = new BoundingBoxIntersectsFilter(ZoneData[i].Outline, ElemDoc.Application.ShortCurveTolerance);
                    LogicalOrFilter logicalOrFilter = new LogicalOrFilter(inFilter, notoutFilter);

                    List<Element> elements = new List<Element>();

                    // A preselection is used as-is for every zone; otherwise the element source
                    // filter is evaluated again for each zone.
                    if (PickFirst.Any())
                    {
                        elements = PickFirst;
                    }
                    else
                    {
                        if (ElemSource is ParameterFilterElement)
                        {
                            elements = XUtils.GetElementsByFilter(ElemDoc, ElemSource as ParameterFilterElement);
                        }
                    }

                    List<ElementId> eIds = elements.Select(s => s.Id).ToList();
                    // Re-collecting through the current ExclusionFilter removes zone elements and
                    // anything already claimed by an earlier zone or pass.
                    elements = new FilteredElementCollector(ElemDoc, eIds).WherePasses(this.ExclusionFilter).ToList();

                    if (elements.Any())
                    {
                        List<ElementData> inList = new List<ElementData>();
                        foreach (Element e in elements)
                        {
                            // Only the XY position of the test point is compared with the first
                            // boundary loop; height is checked separately below.
                            if (!XUtils.IsExcluded(e) && IsContained(e, ZoneData[i].ZoneBoundaries.ElementAt(0), out XYZ point))
                            {
                                // A single-loop zone accepts any point inside it;
                                // ShortCurveTolerance is added to Z so a point lying exactly on
                                // the zone bottom passes the strict check below.
                                if (ZoneData[i].ZoneBoundaries.Count == 1)
                                {
                                    var newPoint = point.Add(new XYZ(0, 0, ElemDoc.Application.ShortCurveTolerance));
                                    inList.Add(new ElementData(e, newPoint));
                                }
                                else
                                {
                                    // For multi-loop zones, a point that also falls inside any
                                    // further loop is rejected, so those loops act as holes cut
                                    // out of the first one.
                                    bool inMain = false;
                                    for (int c = 1; c < ZoneData[i].ZoneBoundaries.Count; c++)
                                    {
                                        if (IsContained(e, ZoneData[i].ZoneBoundaries.ElementAt(c), out XYZ pointCtrl))
                                        {
                                            inMain = true;
                                            break;
                                        }
                                    }

                                    if (!inMain)
                                    {
                                        var newPoint = point.Add(new XYZ(0, 0, ElemDoc.Application.ShortCurveTolerance));
                                        inList.Add(new ElementData(e, newPoint));
                                    }
                                }
                            }
                        }

                        // Zone values are read only when at least one element matched, so zones
                        // with no elements never touch their parameters.
                        if (inList.Any())
                        {
                            for (int b = 0; b < ZoneSettings.RowData.Count; b++)
                            {
                                ParameterItem source = ZoneSettings.RowData[b].Source;
                                // Clears any value left by the previous zone, so a missing
                                // parameter on this zone does not carry the last zone's value
                                // forward.
                                source.Value = null;

                                Element eZone = ZoneData[i].Zone;
                                // Type parameters are read from the zone's type element in
                                // ZoneDoc; if that lookup gives null, the row is skipped for this
                                // zone.
                                if (!source.IsInstance)
                                    eZone = ZoneDoc.GetElement(ZoneData[i].Zone.GetTypeId());

                                if (eZone != null)
                                {
                                    if (GetParameter(eZone, source.ParameterKey, out Parameter para))
                                    {
                                        GetParameterValue(ZoneDoc, para, worksetTable, out object val);
                                        source.Value = val;
                                    }

                                    // Records the source item for this zone; this list is replaced
                                    // by ZoneSettings.RowData at the assignment further down.
                                    ZoneData[i].RowData.Add(new RowData(source, null));
                                }
                            }
                            // The bounding box comes from GetZoneData, so it is already in host
                            // coordinates and, for spatial zones, already lowered.
                            BoundingBoxXYZ bb = ZoneData[i].BoundingBox;
                            for (int ii = 0; ii < inList.Count(); ii++)
                            {
                                Element element = inList.ElementAt(ii).Element;

                                // The raised test point must lie strictly between the bottom and
                                // top of the zone. For example, with a box from Z 0 to 10, a point
                                // at 10 fails and a point at 9.9 passes.
                                if (bb.Min.Z < inList.ElementAt(ii).Point.Z && inList.ElementAt(ii).Point.Z < bb.Max.Z)
                                {
                                    // The element counts as done even if SetParameters later skips
                                    // it or fails to write, so it is not reset at the end.
                                    isDone.Add(element.Id);
                                    ZoneData[i].RowData = ZoneSettings.RowData;
                                    SetParameters(ZoneData, i, element, reportData);
                                }
                            }

                            // Runs after each matching zone, so the next, larger zone no longer
                            // sees the elements just assigned.
                            UpdateExclusionFilter(ZoneData);
                        }
                    }
                }
                t.Commit();
            }
            #endregion

            // Computed against the complete filter result, so in preselection mode this list is
            // replaced by the caller.
            return AllElemsInFilter.Select(t => t.Id).Except(isDone).Distinct().ToList();
        }
        #endregion

        #region VISUALIZE
        /// <summary>
        /// Performs the same zone-side setup as Init, but skips the element source, the parameter
        /// rows and the group checks, which Visualize does not need.
        /// </summary>
        public bool InitVisualize()
        {
            RevitLinkInstance linkInst = ElemDoc.GetElement(new ElementId(ZoneSettings.LinkId)) as RevitLinkInstance;
            if (linkInst != null)
            {
                ZoneDoc = linkInst.GetLinkDocument();

                if (ZoneDoc == null)
                {
                    this.Notify($"Could not get link document for {linkInst.Name}.");
                    return false;
                }

                if (!ZoneDoc.IsLinked)
                {
                    this.Notify("The linked document is not linked.");
                    return false;
                }

                LinkTransform = linkInst.GetTotalTransform();
            }
            else
            {
                ZoneDoc = ElemDoc;
                LinkTransform = Transform.Identity;
            }

            ZoneElements = GetZones(linkInst);
            AllZoneIds = ZoneElements.Select(t => t.Id).ToList();

            if (AllZoneIds.Count == 0)
            {
                this.Notify($"No valid zones defined in filter");
                return false;
            }

            ExclusionFilter = new ExclusionFilter(AllZoneIds);

            ZoneCategory = (BuiltInCategory)ZoneElements.First().Category.Id.Value;

            LevelUtil = new LevelUtil(ZoneDoc, ZoneCategory);

            if (ZoneCategory == BuiltInCategory.OST_Levels)
            {
                LevelUtil.Levels = ZoneElements.Cast<Level>().OrderBy(t => t.ProjectElevation).ToList();

                // make sure we have a suitable 3D view for Level geometry
                if (!GetValid3DView(ZoneDoc, LevelUtil.Levels, out View3D view))
                {
                    this.Notify($"Could not find suitable 3D view for Level geometry in the Zone project.");
                    return false; // NO 3D view
                }

                LevelView = view;

                foreach (Level level in LevelUtil.Levels)
                {
                    // make sure we have valid solids from the 3D view geometry
                    GeometryElement geOptOut = level.get_Geometry(new Options
                    {
                        View = LevelView,
                        IncludeNonVisibleObjects = true
                    });

                    if (geOptOut == null)
                    {
                        Notify($"Could not get geometry for Level {level.Name}.");
                        return false;
                    }

                    if (geOptOut.Where(t => t is Solid).FirstOrDefault() is not Solid solids)
                    {
                        Notify($"Could not get solid from Level {level.Name}.");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Draws each zone as a mass DirectShape in the host so its boundary and height can be
        /// checked in the model, and then shows a summary report.
        /// </summary>
        public void Visualize()
        {
            // TO VISUALIZE IN MODEL
            List<String> reportData = new List<string>();
            // Uses ZoneSettings.Offset once and without a progress dialog, so the shapes show a
            // single offset, not the widening offset of Execute.
            List<ZoneData> ZoneData = GetZoneData(ElemDoc, null, ZoneSettings.Offset, reportData);

            if (ZoneData.Count == 0)
            {
                this.Notify("Could not get any valid zones. This might be due to invalid geometry or no zone value");
                return;
            }

            // Order by area. Smallest first
            ZoneData = ZoneData.OrderBy(s => s.ZoneBoundaries.ElementAt(0).Area()).ToList();

            int count = 0;

            List<string> messages = new List<string>();
            using (Transaction tx = new Transaction(this.ElemDoc, "Visualize Zones"))
            {
                tx.Start();

                for (int i = 0; i < ZoneData.Count; i++)
                {
                    // Zones with no height cannot be extruded and are skipped without a message.
                    if (ZoneData[i].Height == 0) { continue; }
                    try
                    {
                        SolidOptions solidOptions = GetSolidOptions();

                        List<Solid> validSolids = new List<Solid>();

                        try
                        {
                            // All boundary loops are extruded together as one profile upward by
                            // the zone height. If that throws, GetSpatialSolid rebuilds solids
                            // from the element's own geometry, and any solids it returns are used
                            // even when it reports failure.
                            Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(
                                ZoneData[i].ZoneBoundaries,
                                XYZ.BasisZ,
                                ZoneData[i].Height,
                                solidOptions);

                            validSolids.Add(s);
                        }
                        catch
                        { if (!GetSpatialSolid(ZoneData[i].Zone as SpatialElement, ZoneData[i].Height, out validSolids)) { messages.Add($"{ZoneData[i].Zone.Id}: GetOffsetCurveLoopD on raw solid failed."); } }

                        // Nothing is created when neither path produced a solid.
                        if (validSolids.Count == 0) { continue; }
                        // Largest volume first: the largest solid becomes the body and every
                        // smaller one is subtracted from it, which cuts the holes when
                        // GetSpatialSolid extruded each loop separately.
                        validSolids = validSolids.OrderBy(t => t.Volume).Reverse().ToList();

                        Solid firstSolid = validSolids[0];

                        try
                        {
                            // If a subtraction throws, the body keeps the subtractions done so far
                            // and is still drawn.
                            for (int ii = 1; ii < validSolids.Count; ii++)
                            {
                                Solid solid = validSolids.ElementAt(ii);
                                firstSolid = Autodesk.Revit.DB.BooleanOperationsUtils.ExecuteBooleanOperation(firstSolid, solid, Autodesk.Revit.DB.BooleanOperationsType.Difference);
                            }
                        }
                        catch { }

                        // A difference can consume the whole body, so a null or zero-volume result
                        // is skipped.
                        if (firstSolid is null || firstSolid.Volume == 0) { continue; }

                        // The shape is named from the zone name; CreateVisualZone uses "X" when
                        // the zone has no name.
                        if (CreateVisualZone(ElemDoc, firstSolid, new ElementId(BuiltInCategory.OST_Mass), ZoneData[i].Zone.Name, out _))
                        {
                            count++;
                        }
                        else
                        {
                            // Marks the zone by writing "FAIL" to its Comments parameter when no
                            // shape could be stored.
                            ZoneData[i].Zone.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS).Set("FAIL");
                        }
                    }
                    catch (Exception e)
                    {
                        messages.Add(ZoneData[i].Zone.Id.ToString() + ": " + e.Message);
                    }
                }

                tx.Commit();
            }

            // Each insert goes to index 0, so the visibility hint ends up on the first line and
            // the count on the second.
            messages.Insert(0, $"{count.ToString()} zones created");
            messages.Insert(0, "Turn on the Mass category in Visibility/Graphics settings");
            new XZone.Report(messages).ShowDialog();
        }
        #endregion

        #region HELPERS
        /// <summary>
        /// Creates the DirectShape first and then tries to give it the solid. If SetShape throws,
        /// the new element is deleted and false is returned, so no empty shape is left behind.
        /// </summary>
        internal bool CreateVisualZone(Document doc, Solid solid, ElementId categoryId, string value, out DirectShape directShape)
        {
            directShape = null;
            if (string.IsNullOrEmpty(value)) { value = "X"; }
            const string namePrefix = "VisualZone ";

            directShape = DirectShape.CreateElement(doc, categoryId);
            directShape.Name = namePrefix + value;

            try { directShape.SetShape(new Autodesk.Revit.DB.GeometryObject[] { solid }); return true; }
            catch { doc.Delete(directShape.Id); directShape = null; }

            return false;
        }

        /// <summary>
        /// Material and graphics style come from a "SpatialZone" subcategory of Mass, fetched or
        /// created by the helper. It runs inside the open transaction because creation changes the
        /// document.
        /// </summary>
        private SolidOptions GetSolidOptions()
        {
            Autodesk.Revit.DB.GraphicsStyle gstyle;
            ElementId materialId = XDebugUtils.GetOrCreateSubcategory(ElemDoc, "SpatialZone", new ElementId(BuiltInCategory.OST_Mass), out gstyle).Material.Id;
            return new SolidOptions(materialId, gstyle.Id);
        }

        /// <summary>
        /// Rebuilds extrusions from the element's own geometry: Room and Space use their closed
        /// shell, other elements use their default geometry. The horizontal face found by
        /// XUtils.GetHorisontalFace supplies the loops.
        /// </summary>
        internal bool GetSpatialSolid(SpatialElement se, double height, out List<Solid> valid_solids)
        {
            valid_solids = new List<Solid>();
            GeometryElement geo = null;
            if (se == null) { return false; }

            // A non-spatial zone passed through the as-cast arrives here as null and is rejected
            // above.
            if (se is Room)
            {
                Room room = se as Room;
                geo = room.ClosedShell;
            }
            else if (se is Space)
            {
                Space space = se as Space;
                geo = space.ClosedShell;
            }
            else
            {
                geo = se.get_Geometry(new Options());
            }

            if (geo == null) { return false; }

            // The query is deferred; only solids with positive volume count.
            IEnumerable<Solid> rawSolids = geo.Where(t => t is Solid).Cast<Solid>().Where(t => t.Volume > 0);

            // Searches nested instance geometry only when the top level holds no usable solid.
            if (!rawSolids.Any())
            {
                foreach (GeometryInstance gI in geo.Where(t => t is GeometryInstance).Cast<GeometryInstance>())
                {
                    rawSolids = rawSolids.Concat(gI.GetInstanceGeometry().Where(t => t is Solid).Cast<Solid>().Where(t => t.Volume > 0));
                }
            }

            if (rawSolids == null || !rawSolids.Any()) { return false; }
            if (!XUtils.GetHorisontalFace(rawSolids, out PlanarFace pFace)) { return false; }

            // Ordered by area, smallest first; each loop becomes its own solid, and Visualize
            // later sorts them by volume.
            var orderedCLoops = pFace.GetEdgesAsCurveLoops().OrderBy(t => t.Area()).ToList();

            SolidOptions solidOptions = GetSolidOptions();

            // A failure inside the fallback returns false at once, but solids already added stay
            // in valid_solids for the caller.
            foreach (CurveLoop cLoop in orderedCLoops)
            {
                try
                {
                    Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(
                        new List<CurveLoop>() { cLoop },
                        XYZ.BasisZ,
                        height,
                        solidOptions);
                    valid_solids.Add(s);
                }
                catch
                {
                    try
                    {
                        // When plain extrusion throws, the loop is offset by 3 and then by -3 with
                        // mitred joins; the round trip rebuilds the loop before a second extrusion
                        // is tried.
                        if (!ClipperUtil.GetOffsetCurveLoopD(new List<CurveLoop>() { cLoop }, 3d, ElemDoc.Application.ShortCurveTolerance, out CurveLoop outerCurveLoop, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon)) { return false; }
                        if (!ClipperUtil.GetOffsetCurveLoopD(new List<CurveLoop>() { outerCurveLoop }, -3d, ElemDoc.Application.ShortCurveTolerance, out CurveLoop innerCurveLoop, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon)) { return false; }
                        List<CurveLoop> loops = new List<CurveLoop>();
                        loops.Add(innerCurveLoop);

                        Solid s = GeometryCreationUtilities.CreateExtrusionGeometry(
                        loops,
                        XYZ.BasisZ,
                        height,
                        solidOptions);
                        valid_solids.Add(s);
                    }
                    catch { return false; }
                }
            }
            return true;
        }

        /// <summary>
        /// Converts a zone parameter into a value that XUtils.SetParameterItem can write: a double,
        /// a long id value, a string, or an int. It returns null for an empty double and an empty
        /// string for an unknown storage type.
        /// </summary>
        private void GetParameterValue(Document doc, Parameter para, WorksetTable wsTable, out object retValue)
        {
            retValue = null;

            switch (para.StorageType)
            {
                case StorageType.Double:
                    if (!para.HasValue)
                    {
                        retValue = null;
                        break;
                    }
                    retValue = para.AsDouble();
                    break;

                case StorageType.ElementId:
                    // An ElementId is passed on as its numeric value, not as a reference to an
                    // element.
                    retValue = para.AsElementId().Value;
                    break;

                // Falls back to the display string when no raw string is stored.
                case StorageType.String:
                    retValue = para.AsString();
                    if (retValue == null)
                    {
                        retValue = para.AsValueString();
                    }
                    break;

                case StorageType.Integer:
                    // Yes/No parameters are normalised to exactly 0 or 1, so any non-zero stored
                    // integer becomes 1.
                    if (SpecTypeId.Boolean.YesNo == para.Definition.GetDataType())
                    {
                        if (para.AsInteger() == 0)
                        {
                            retValue = 0;
                        }
                        else
                        {
                            retValue = 1;
                        }
                        break;
                    }

                    // The workset parameter is stored as an integer id; the workset name is
                    // returned when the document is workshared and the workset resolves.
                    if (para.Definition.Name == "Workset" && doc.IsWorkshared)
                    {
                        WorksetId wsId = doc.GetWorksetId(para.Element.Id);
                        Workset workset = wsTable.GetWorkset(wsId);
                        if (workset != null)
                        {
                            retValue = workset.Name;
                            break;
                        }
                    }



                    // An integer whose display text is not numeric is returned as that text, such
                    // as a label shown for an enumerated value. When the text parses, for example
                    // "12", the raw integer 12 is returned.
                    if (!Double.TryParse(para.AsValueString(), out double _))
                    {
                        retValue = para.AsValueString();
                        break;
                    }
                    retValue = para.AsInteger();
                    break;
                default:
                    retValue = string.Empty;
                    break;
            }
        }

        /// <summary>
        /// Resolves a stored parameter key on one element. -1 means no parameter, other negative
        /// keys are BuiltInParameter values, and keys of 0 or more are ParameterElement ids.
        /// Returns false whenever no parameter is found.
        /// </summary>
        private bool GetParameter(Element element, long parameterKey, out Parameter parameter)
        {
            parameter = null;

            if (parameterKey == -1) { return false; }
            if (element == null) { return false; }

            // Negative keys below -1 are cast straight to BuiltInParameter.
            if (parameterKey < 0)
            {
                BuiltInParameter bip = (BuiltInParameter)parameterKey;
                parameter = element.get_Parameter(bip);
            }
            else
            {
                // The ParameterElement is looked up in the element's own document, so for linked
                // zones the key is resolved in the link.
                if (element.Document.GetElement(new ElementId(parameterKey)) is ParameterElement pE)
                {
                    parameter = element.get_Parameter(pE.GetDefinition());
                }
            }

            return (parameter != null);
        }

        /// <summary>
        /// Builds one ZoneData for each zone: boundary loops in host coordinates, a height, a
        /// bounding box and an outline. Zones without geometry are skipped with a report line, but
        /// a failed height check discards the whole result. A cancel also returns an empty list.
        /// </summary>
        private List<ZoneData> GetZoneData(
            Document doc,
            ProgressDialog progress,
            double _offset,
            List<string> reportData)
        {
            //offset to millimeters
            double offset = UnitUtils.ConvertFromInternalUnits(_offset, UnitTypeId.Millimeters);

            List<ZoneData> ZoneData = new List<ZoneData>();
            Options geomOption = new Options
            {
                DetailLevel = ViewDetailLevel.Fine
            };

            if (ZoneElements.Count == 0) { return new List<ZoneData>(); }

            for (int i = 0; i < ZoneElements.Count; i++)
            {
                if (progress != null)
                {
                    if (progress.CancelPending)
                    {
                        progress.CloseIt();
                        return new List<ZoneData>();
                    }
                    progress.ProgressIncrement(1, true);
                }

                IList<CurveLoop> curveLoops = new List<CurveLoop>();
                try
                {
                    // LevelView is null unless the zones are levels, in which case Init chose a 3D
                    // view in which the levels are visible.
                    if (!XUtils.GetCurveLoops(
                        this.LevelView,
                        this.ZoneElements[i],
                        geomOption,
                        out IList<CurveLoop> loops))

                    {
                        reportData.Add("Could not create zone geometry: " + this.ZoneElements[i].Id.ToString());
                        continue;
                    }

                    // With a positive offset only the largest loop is offset and kept, so inner
                    // loops are dropped. If the offset fails or throws, the original loops are
                    // used and the failure is reported.
                    if (offset > 0)
                    {
                        // offset curve loop to make zone a little smaller
                        CurveLoop loop = loops.OrderBy(t => t.Area()).Last();

                        try
                        {
                            if (ClipperUtil.GetOffsetCurveLoopD(new List<CurveLoop>() { loop }, offset, doc.Application.ShortCurveTolerance, out CurveLoop offsetCurveLoop, Clipper2Lib.JoinType.Miter, Clipper2Lib.EndType.Polygon))
                            {
                                curveLoops.Add(offsetCurveLoop);
                            }
                            else
                            {
                                reportData.Add($"Curveloop offset failed for {ZoneElements[i].Name} [{ZoneElements[i].Id.ToString()}]. Try cleaning up the boundaries.");
                                curveLoops = loops;
                            }
                        }
                        catch
                        {
                            curveLoops = loops;
                            reportData.Add($"Curveloop offset failed for {ZoneElements[i].Name} [{ZoneElements[i].Id.ToString()}]. Try cleaning up the boundaries.");
                        }
                    }
                    else
                    {
                        curveLoops = loops;
                    }
                }
                catch
                {
                    reportData.Add("Could not create zone geometry: " + this.ZoneElements[i].Id.ToString());
                    continue;
                }

                // Skips zones that ended with no loops, whether from geometry or from the offset
                // step.
                if (curveLoops == null || curveLoops.Count == 0) { continue; }

                double height = 0;
                // GetZoneHeight also moves the loops vertically to the zone bottom, so it must run
                // before the link transform and before the bounding box is built.
                if (!GetZoneHeight(ZoneElements[i], curveLoops, LinkTransform, out height)) { return new List<ZoneData>(); }

                // Loops are moved from zone-document to host coordinates in place, so every later
                // test uses host positions.
                for (int c = 0; c < curveLoops.Count; c++)
                {
                    curveLoops.ElementAt(c).Transform(LinkTransform);
                }

                // The box is built from the first loop alone, with the given height, so any other
                // loops do not widen it.
                BoundingBoxXYZ bBox = XUtils.GetCurveLoopBounds(curveLoops.ElementAt(0), height);

                XYZ min = bBox.Min;
                XYZ max = bBox.Max;

                // For spatial categories, or when heights come from the next storey, the box and
                // loops are lowered by 100 mm. For example, a box from Z 0 to 3000 mm becomes -100
                // to 2900 mm.
                if (IsSpatialCategory(ZoneElements[i].Category.Id) || ZoneSettings.SpatialHeight == ZoneHeight.NextBuildingStorey)
                {
                    min = new XYZ(min.X, min.Y, min.Z - UnitUtils.ConvertToInternalUnits(100, UnitTypeId.Millimeters));
                    max = new XYZ(max.X, max.Y, max.Z - UnitUtils.ConvertToInternalUnits(100, UnitTypeId.Millimeters));

                    bBox.Min = min;
                    bBox.Max = max;

                    Transform moveDown = Transform.CreateTranslation(new XYZ(0, 0, -UnitUtils.ConvertToInternalUnits(100, UnitTypeId.Millimeters)));

                    for (int c = 0; c < curveLoops.Count; c++)
                    {
                        curveLoops.ElementAt(c).Transform(moveDown);
                    }
                }

                // The outline spans the same corners as the possibly lowered box.
                Outline outline = new Outline(min, max);

                ZoneData zone = new ZoneData()
                {
                    Zone = ZoneElements[i],
                    ZoneBoundaries = curveLoops,
                    Height = height,
                    BoundingBox = bBox,
                    Outline = outline
                };

                ZoneData.Add(zone);
            }

            return ZoneData;
        }

        /// <summary>
        /// Chooses the zone height and moves the loops so the first loop sits at the zone's
        /// bounding-box bottom. A positive height override wins and leaves the loops unmoved;
        /// otherwise the ZoneSettings.SpatialHeight mode decides. Any other mode leaves the height
        /// at 0 and fails.
        /// </summary>
        internal bool GetZoneHeight(Element zone, IList<CurveLoop> loops, Transform transform, out double height)
        {
            height = 0;

            // The override comes from a shared parameter found by GUID; GetZoneHeightOverride
            // accepts only positive length or distance values.
            if (GetZoneHeightOverride(zone, out double override_height))
            {
                height = override_height;
                return true;
            }

            BoundingBoxXYZ bb = zone.get_BoundingBox(null);
            // The loop center gives the current elevation of the boundary in zone-document
            // coordinates.
            double zoneElev = loops.ElementAt(0).Center().Z;

            if (bb != null)
            {
                double bottom = bb.Min.Z;
                if (XUtils.IsZero(bottom)) { bottom = 0; }

                // The shift equals box bottom minus loop elevation. For example, a loop at Z 10
                // with a box bottom at 9.5 gives -0.5, which moves the loops down half a unit.
                double dif = bottom - zoneElev;

                Transform toBottom = Transform.CreateTranslation(new XYZ(0, 0, dif));

                for (int i = 0; i < loops.Count; i++)
                {
                    loops.ElementAt(i).Transform(toBottom);
                }
                zoneElev = loops.ElementAt(0).Center().Z;
            }

            // Spatial element height mode uses the full height of the element's bounding box and
            // fails if the element has none.
            if (this.ZoneSettings.SpatialHeight == ZoneHeight.IsSpatialElementHeight)
            {
                if (bb == null)
                {
                    this.Notify("Zone " + zone.Name + " has no bounding box. Try setting a specific height or use \"NextBuildingStorey\"");
                    return false;
                }

                height = bb.Max.Z - bb.Min.Z;
            }
            else if (this.ZoneSettings.SpatialHeight == ZoneHeight.NextBuildingStorey)
            {
                // The search starts just above the boundary, or just below the box top when the
                // box has a height, so a level at exactly that elevation is not taken as the next
                // one.
                double maxZel = zoneElev + this.ElemDoc.Application.ShortCurveTolerance;
                if (bb != null && !XUtils.IsEqual(bb.Max.Z, bb.Min.Z))
                {
                    maxZel = bb.Max.Z - this.ElemDoc.Application.ShortCurveTolerance;
                }

                // When no level is found above, the height falls back to a fixed 14 in internal
                // units.
                if (!this.LevelUtil.GetLevelAbove(maxZel, zoneElev, out Level above, out height))
                {
                    height = 14;
                }
            }
            // Also catches modes that set no height, which leave it at 0.
            if (height <= 0)
            {
                Notify("Invalid zone height");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first usable 3D view in which none of the given levels is hidden as an
        /// element. Level geometry is read through this view, so a hidden level would give no
        /// solid.
        /// </summary>
        internal bool GetValid3DView(Document doc, List<Level> levels, out Autodesk.Revit.DB.View3D view3D)
        {
            view3D = null;

            IEnumerable<Autodesk.Revit.DB.View3D> views = new FilteredElementCollector(doc)
                .OfClass(typeof(Autodesk.Revit.DB.View3D))
                .Cast<Autodesk.Revit.DB.View3D>();

            List<Autodesk.Revit.DB.View3D> validViews = new List<View3D>();

            foreach (View3D view3d in views)
            {
                if (IsInvalidView(view3d)) { continue; }

                validViews.Add(view3d);
            }

            if (!validViews.Any()) { return false; }

            // The first view in collector order that passes wins; the others are not compared.
            foreach (View3D view in validViews)
            {
                if (!levels.Where(t => t.IsHidden(view)).Any())
                {
                    view3D = view;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Rejects 3D views that cannot show level geometry: views with annotations hidden,
        /// templates, views with an active section box, wireframe views, and views with the Levels
        /// category hidden.
        /// </summary>
        internal bool IsInvalidView(Autodesk.Revit.DB.View3D view)
        {
            return (view.AreAnnotationCategoriesHidden ||
                view.IsTemplate ||
                view.IsSectionBoxActive ||
                view.DisplayStyle == DisplayStyle.Wireframe ||
                view.GetCategoryHidden(new ElementId(BuiltInCategory.OST_Levels)));
        }

        /// <summary>
        /// Reads the height override; it returns true only for a length or distance value above
        /// zero, so an empty or zero override falls back to the normal height modes.
        /// </summary>
        private bool GetZoneHeightOverride(Element e, out double height)
        {
            height = 0;
            Parameter para = e.get_Parameter(LocalParamUtil.guidZoneHeightOverride);

            if (para == null) { return false; }

            ForgeTypeId type = para.Definition.GetDataType();

            // A parameter of any other data type is ignored as an override.
            if (type != SpecTypeId.Length && type != SpecTypeId.Distance)
            { return false; }

            if (para.HasValue)
            {
                height = para.AsDouble();
            }

            return (height > 0);
        }

        /// <summary>
        /// Lists the categories whose zones have their boxes and loops lowered in GetZoneData:
        /// spaces, rooms, areas and levels.
        /// </summary>
        private bool IsSpatialCategory(ElementId idCategory)
        {
            return
                (idCategory == new ElementId(BuiltInCategory.OST_MEPSpaces)) ||
                (idCategory == new ElementId(BuiltInCategory.OST_Rooms)) ||
                (idCategory == new ElementId(BuiltInCategory.OST_Areas)) ||
                (idCategory == new ElementId(BuiltInCategory.OST_Levels));
        }

        /// <summary>
        /// Writes each configured row's source value to its target on one element. Every successful
        /// write adds the element to the zone's ElementsInZone, which feeds the exclusion filter.
        /// </summary>
        private void SetParameters(List<ZoneData> zoneData, int i, Element element, List<string> reportData)
        {
            for (int ii = 0; ii < zoneData[i].RowData.Count; ii++)
            {
                // Availability is checked again for each row. An unavailable element is skipped
                // silently here, unlike in the reset step, which reports it.
                if (XUtils.ElementIsAvailable(element, out string msg))
                {
                    if (XUtils.SetParameterItem(
                        element,
                        zoneData[i].RowData[ii].Target,
                        zoneData[i].RowData[ii].Source))
                    {
                        // The id is added once per successful row, so duplicates are expected and
                        // are removed in UpdateExclusionFilter.
                        zoneData[i].ElementsInZone.Add(element.Id);
                    }
                    else
                    {
                        // The report names the parameter that was written: the target, or the
                        // source when the target key is -1.
                        string parameterName = zoneData[i].RowData[ii].Target.Name;
                        if (zoneData[i].RowData[ii].Target.ParameterKey == -1)
                        {
                            parameterName = zoneData[i].RowData[ii].Source.Name;
                        }

                        string msgParameterFail = "Could not set parameter " + parameterName + " on " + element.Name + " [" + element.Id.ToString() + "]";
                        reportData.Add(msgParameterFail);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the exclusion set as the old ids plus every element assigned so far by any zone
        /// in this pass, without duplicates.
        /// </summary>
        private void UpdateExclusionFilter(List<ZoneData> zoneData)
        {
            ICollection<ElementId> preExclusionIds = ExclusionFilter.GetIdsToExclude();
            IEnumerable<ElementId> furtherExclusion = zoneData.SelectMany(x => x.ElementsInZone);

            var fullExclusion = new List<ElementId>();
            fullExclusion.AddRange(furtherExclusion);
            fullExclusion.AddRange(preExclusionIds);

            fullExclusion = fullExclusion.Distinct().ToList();

            // Replaces the field with a new filter object; AllElemsInFilter keeps the filter it
            // was built with, so it still reports every target element.
            ExclusionFilter = new ExclusionFilter(fullExclusion);
        }

        /// <summary>
        /// Tests only the XY projection of the test point against the loop's points; false also
        /// comes back when no test point can be found.
        /// </summary>
        private bool IsContained(Element element, CurveLoop loop, out XYZ point)
        {
            var poly = loop.ToUVPoints();
            if (!GetTestPoint(element, out UV testPoint, out point)) { return false; }

            return (PointInPoly.PolygonContains(poly, testPoint));
        }

        /// <summary>
        /// Picks one representative point per element. Spatial elements with a point location use
        /// that point; other elements use the bounding-box center in XY at one tenth of the box
        /// height above its bottom.
        /// </summary>
        private bool GetTestPoint(Element element, out UV testPoint, out XYZ point)
        {
            testPoint = null;
            point = null;

            // A spatial element with no point location falls through to the bounding-box branch.
            if (element is SpatialElement && element.Location is LocationPoint lP)
            {
                point = lP.Point;
            }
            else
            {
                BoundingBoxXYZ bb = element.get_BoundingBox(null);
                if (bb == null) { return false; }
                bb = XUtils.BoundingBoxInModelCoordinate(bb);

                point = bb.Center();

                // For example, a box from Z 0 to 3 gives a test point at Z 0.3, low enough to sit
                // in the storey where the element stands.
                double top = bb.Max.Z - bb.Min.Z;
                double height = top / 10;

                point = new XYZ(point.X, point.Y, (bb.Min.Z + height));
            }

            testPoint = new UV(point.X, point.Y);
            return true;
        }

        /// <summary>
        /// Unites solids from left to right. It needs at least one solid: one is returned as-is,
        /// two give a new union, and each further solid is merged into that result in place.
        /// </summary>
        private Solid UniteSolids(List<Solid> solidsToMerge)
        {
            if (solidsToMerge.Count == 1) { return solidsToMerge[0]; }

            // The first union makes a new solid, so the input solids are not changed by the
            // in-place merges that follow.
            Solid s0 = BooleanOperation_Union(solidsToMerge[0], solidsToMerge[1]);

            if (solidsToMerge.Count > 2)
            {
                for (int i = 2; i < solidsToMerge.Count; i++)
                {
                    BooleanOperation_Union(ref s0, solidsToMerge[i]);
                }
            }

            return s0;
        }

        /// <summary>
        /// Returns a new solid and leaves both inputs unchanged.
        /// </summary>
        private Solid BooleanOperation_Union(Solid solid1, Solid solid2)
        {
            return Autodesk.Revit.DB.BooleanOperationsUtils.ExecuteBooleanOperation(solid1, solid2, Autodesk.Revit.DB.BooleanOperationsType.Union);
        }

        /// <summary>
        /// Merges solid2 into solid1 in place; the ref only marks that solid1 is changed.
        /// </summary>
        private void BooleanOperation_Union(ref Solid solid1, Solid solid2)
        {
            Autodesk.Revit.DB.BooleanOperationsUtils.ExecuteBooleanOperationModifyingOriginalSolid(solid1, solid2, BooleanOperationsType.Union);
        }

        /// <summary>
        /// Collects the solids of an element's geometry with non-zero volume, including solids
        /// nested in geometry instances.
        /// </summary>
        private List<Solid> GetElementSolids(GeometryElement geomElem)
        {
            List<Solid> solids = new List<Solid>();

            Solid solid;
            foreach (GeometryObject item in geomElem)
            {
                GeometryInstance geometryInstance = item as GeometryInstance;
                geomElem = geomElem.GetTransformed(Transform.Identity);

                if (null != geometryInstance)
                {
                    // Symbol geometry is read with the instance transform, so nested solids come
                    // out in the same coordinates as top-level ones.
                    GeometryElement instanceGeometryElement = geometryInstance.GetSymbolGeometry(geometryInstance.Transform);

                    foreach (GeometryObject obj in instanceGeometryElement)
                    {
                        solid = obj as Solid;

                        if (solid is null || XUtils.IsZero(solid.Volume)) { continue; }

                        if (solid != null) { solids.Add(solid); }
                    }
                    continue;
                }

                solid = item as Solid;
                if (solid is null || XUtils.IsZero(solid.Volume)) { continue; }

                solids.Add(solid);
            }
            return solids;
        }

        #endregion
        #endregion
    }
}
