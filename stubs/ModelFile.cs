// Stand-in for the Revit API (no registry serves it): plain working replacement, see README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;

namespace Autodesk.Revit.DB;

// The XML model file of the contract: lengths in millimetres (areas in m²), angles in degrees.
internal static class ModelFile
{
    const double MM = 304.8;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Type[] Classes = { typeof(FamilyInstance), typeof(Floor), typeof(DirectShape), typeof(BuildingPad), typeof(Element) };

    static string A(XElement x, string name) => (string)x.Attribute(name);
    static bool Yes(XElement x, string name) => A(x, name) == "true";
    static double Num(string s) => double.Parse(s, Inv);
    static double Len(XElement x, string name, double def = 0) => A(x, name) is string s ? Num(s) / MM : def;
    static XYZ Pt(string s) { var p = s.Split(',').Select(v => Num(v) / MM).ToArray(); return new XYZ(p[0], p[1], p.Length > 2 ? p[2] : 0); }
    static List<XYZ> Pts(XElement loop) => A(loop, "points").Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(Pt).ToList();
    static List<List<XYZ>> Loops(XElement x) => x.Elements("Loop").Select(Pts).ToList();
    static ElementId Id(string s) => s == null ? ElementId.InvalidElementId : new ElementId(long.Parse(s, Inv));
    static List<ElementId> Cats(string s) => (s ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
        .Select(c => Enum.TryParse(c.Trim(), out BuiltInCategory b) ? new ElementId(b) : Id(c)).ToList();
    static string CatName(ElementId id) => Enum.GetName(typeof(BuiltInCategory), (BuiltInCategory)id.Value) ?? id.Value.ToString(Inv);
    static string G(double v) => v.ToString("0.#########", Inv);
    static string F(double feet) => G(Math.Round(feet * MM, 6));
    static string P(XYZ p) => F(p.X) + "," + F(p.Y) + "," + F(p.Z);
    static XElement LoopX(IEnumerable<XYZ> pts) => new("Loop", X("points", string.Join(" ", pts.Select(P))));
    static XAttribute X(string name, object value) => value == null ? null : new XAttribute(name, value);
    static XAttribute Flag(string name, bool on) => X(name, on ? "true" : null);
    // parameter types: the spec labels without "/" (Text, Length, Distance, Area, Number, Integer, YesNo)
    static ForgeTypeId Spec(string type) => LabelUtils.Specs.FirstOrDefault(t => TypeName(t.Spec) == (type ?? "Text")).Spec ?? throw new FormatException("Unknown type " + type);
    static string TypeName(ForgeTypeId spec) => LabelUtils.GetLabelForSpec(spec).Replace("/", "");
    static double Scale(ForgeTypeId spec) => UnitUtils.Dim(spec) == 1 ? MM : UnitUtils.Dim(spec) == 2 ? 0.09290304 : 1;
    static InternalDefinition Def(Document doc, ElementId id) => id.Value < 0 ? InternalDefinition.BuiltIn((BuiltInParameter)id.Value) : (doc.GetElement(id) as ParameterElement)?.Def;
    static object Value(InternalDefinition d, string s) => d.Storage == StorageType.String ? s : d.Storage == StorageType.ElementId ? Id(s)
        : d.Storage == StorageType.Integer ? (s == "Yes" ? 1 : s == "No" ? 0 : int.Parse(s, Inv)) : Num(s) / Scale(d.Spec);
    static string Text(InternalDefinition d, object v) => v is double x ? G(x * Scale(d.Spec)) : v is ElementId id ? id.Value.ToString(Inv) : Convert.ToString(v, Inv);

    internal static Document Open(Application app, string path, bool linked)
    {
        string full = Path.GetFullPath(path);
        Document doc = app.Opened.FirstOrDefault(d => linked && d.IsLinked && d.PathName == full);
        if (doc != null) return doc;
        XElement root = XDocument.Load(full).Root;
        doc = new Document(app, full, linked, UnitUtils.Table.First(t => t.Dim == 1 && t.Symbol == (A(root, "units") ?? "mm")).Unit) { Loading = true, BaseElevation = Len(root, "elevation") };
        app.Opened.Add(doc);
        foreach (XAttribute id in root.Elements().Select(e => e.Attribute("id")).Where(a => a != null)) doc.Reserve(long.Parse(id.Value, Inv));
        if (root.Element("SharedParameterFile") is XElement sp && !linked)
        {
            var file = new DefinitionFile(A(sp, "name") ?? "shared.txt");
            foreach (XElement g in sp.Elements("Group"))
                foreach (XElement d in g.Elements("Definition"))
                    (file.Groups[A(g, "name")] ?? file.Groups.Create(A(g, "name"))).Definitions.Create(new ExternalDefinitionCreationOptions(A(d, "name"),
                        Spec(A(d, "type"))) { GUID = new Guid(A(d, "guid")) });
            app.SetSharedParameterFile(file);
        }
        foreach (XElement x in root.Elements("Subcategory"))
        {
            Category parent = Category.GetCategory(doc, Cats(A(x, "parent"))[0]);
            parent.Subs.Add(new Category(doc, Id(A(x, "id")), A(x, "name"), parent) { MaterialId = Id(A(x, "material")) });
        }
        // parameters first (element values need them), levels and types before the elements on them
        foreach (XElement x in root.Elements().OrderBy(x => Array.IndexOf(new[] { "Parameter", "Level", "FloorType" }, x.Name.LocalName) is int i && i < 0 ? 9 : i))
        {
            Element e = Load(doc, x, Path.GetDirectoryName(full));
            if (e == null) continue;
            if (A(x, "name") is string name) e.Name = name;
            // <Param> values on the element, <TypeParam> values on its type
            foreach (XElement p in x.Elements("Param").Concat(x.Elements("TypeParam")))
                if ((p.Name == "Param" ? e : doc.GetElement(e.TypeId)) is Element owner
                    && owner.Definitions().FirstOrDefault(d => A(p, "id") is string pid ? d.Id == Id(pid) : d.Name == A(p, "name")) is InternalDefinition def)
                    owner.Values[def] = Value(def, A(p, "value") ?? "");
            EntityFile.Load(e, x);
        }
        if (!doc.AllElements.OfType<View>().Any(v => v.ViewType == ViewType.FloorPlan)) doc.Add(new View(ViewType.FloorPlan)).Name = "Level 1";
        if (!doc.AllElements.OfType<View3D>().Any()) doc.Add(new View3D { DisplayStyle = DisplayStyle.Shading }).Name = "{3D}";
        // one filled region type, as a Revit template has
        if (!doc.AllElements.OfType<FilledRegionType>().Any()) doc.Add(new FilledRegionType()).Name = "Solid fill";
        doc.SelectionIds = Cats(A(root.Element("Selection") ?? root, "ids"));
        doc.Loading = false;
        return doc;
    }

    static Element Load(Document doc, XElement x, string dir)
    {
        Element e;
        switch (x.Name.LocalName)
        {
            case "Parameter":
                var pe = A(x, "guid") is string g ? new SharedParameterElement(A(x, "name"), Spec(A(x, "type")), new Guid(g)) : new ParameterElement(A(x, "name"), Spec(A(x, "type")), null);
                pe.Def.Varies = Yes(x, "varies");
                var set = new CategorySet();
                Cats(A(x, "categories")).ForEach(c => set.Insert(Category.GetCategory(doc, c)));
                if (!set.IsEmpty) doc.ParameterBindings.Add(new BindingMap.Item { Def = pe.Def, Binding = A(x, "instance") == "false" ? new TypeBinding(set) : new InstanceBinding(set) });
                e = pe;
                break;
            case "Level":
                var level = new Level();
                if (A(x, "min") != null) { level.Min = Pt(A(x, "min")); level.Max = Pt(A(x, "max")); }
                level.Values[InternalDefinition.BuiltIn(BuiltInParameter.LEVEL_ELEV)] = Len(x, "elevation");
                e = level;
                break;
            case "Room": case "Space": case "Area":
                SpatialElement s = x.Name == "Room" ? new Room() : x.Name == "Space" ? new Space() : new Area();
                s.Pts = Loops(x);
                s.Height = Len(x, "height", 10);
                s.Offset = Len(x, "baseOffset");
                s.Point = A(x, "point") is string pt ? Pt(pt) : s.Pts.Count > 0 ? new XYZ(s.Pts[0].Average(q => q.X), s.Pts[0].Average(q => q.Y), 0) : null;
                s.Values[InternalDefinition.BuiltIn(BuiltInParameter.ROOM_NUMBER)] = A(x, "number") ?? "";
                e = s;
                break;
            case "Filter":
                var rules = x.Elements("Rule").Select(r => Rule(doc, r)).ToList();
                e = new ParameterFilterElement { Categories = Cats(A(x, "categories")), Filter = rules.Count == 0 ? null : new LogicalAndFilter(new List<ElementFilter> { new ElementParameterFilter(rules) }) };
                break;
            case "Link":
                string file = Path.Combine(dir, A(x, "file"));
                var type = doc.Add(new RevitLinkType { Found = File.Exists(file) });
                type.Name = Path.GetFileName(file);
                var t = Transform.CreateRotation(XYZ.BasisZ, (A(x, "rotation") is string r ? Num(r) : 0) * Math.PI / 180);
                t.Origin = A(x, "origin") is string o ? Pt(o) : XYZ.Zero;
                e = new RevitLinkInstance { Linked = type.Found ? Open(doc.Application, file, true) : null, Placement = t, File = A(x, "file"), TypeId = type.Id };
                break;
            case "View":
                var v = A(x, "type") == "ThreeD" ? new View3D { IsSectionBoxActive = Yes(x, "sectionBox") } : new View((ViewType)Enum.Parse(typeof(ViewType), A(x, "type") ?? "FloorPlan"));
                v.IsTemplate = Yes(x, "template");
                v.AreAnnotationCategoriesHidden = Yes(x, "annotationsHidden");
                v.DisplayStyle = (DisplayStyle)Enum.Parse(typeof(DisplayStyle), A(x, "style") ?? "HLR");
                Cats(A(x, "hidden")).ForEach(c => v.Hidden.Add(c.Value));
                e = v;
                break;
            case "FloorType": e = new FloorType { Layers = x.Elements("Layer").Select(l => (Len(l, "width"), Yes(l, "core"))).ToList() }; break;
            case "FilledRegion": e = new FilledRegion { Pts = Loops(x), Z = Len(x, "base"), TypeId = Id(A(x, "type")), OwnerViewId = Id(A(x, "view")) }; break;
            case "FilledRegionType": e = new FilledRegionType(); break;
            case "Material": e = new Material(); break;
            case "DataStorage": e = new DataStorage(); break;
            case "Element": e = (Element)Activator.CreateInstance(Classes.FirstOrDefault(c => c.Name == A(x, "class")) ?? Classes[0], true); break;
            default: return null;
        }
        if (A(x, "id") is string id) doc.Put(e, long.Parse(id, Inv)); else doc.Add(e);
        if (A(x, "category") != null) e.CatId = Cats(A(x, "category"))[0];
        e.LevelRef = Id(A(x, "level"));
        e.Group = Id(A(x, "group"));
        if (x.Name != "Element") return e;
        // the shape: a box (min, max), loops extruded from base by height, or <Extrusion dir> lumps
        double z = (doc.GetElement(e.LevelRef) as Level)?.Elevation ?? 0, h = Len(x, "height");
        var loops = Loops(x);
        var lumps = x.Elements("Extrusion").Select(l => GeometryCreationUtilities.CreateExtrusionGeometry(
            l.Elements("Loop").Select(p => Element.Loop(Pts(p), null)).ToList(), Pt(A(l, "dir")), Pt(A(l, "dir")).GetLength())).ToList();
        if (A(x, "min") != null)
        {
            XYZ min = Pt(A(x, "min")), max = Pt(A(x, "max"));
            lumps.Add(Element.Extrude(new() { new() { min, new XYZ(max.X, min.Y, 0), max, new XYZ(min.X, max.Y, 0) } }, min.Z, max.Z - min.Z));
        }
        if (e is Floor && doc.GetElement(Id(A(x, "type"))) is FloorType ft)
        {
            e.TypeId = ft.Id;
            h = Len(x, "height", ft.GetCompoundStructure().GetWidth());
            z -= h;
            doc.Add(new Sketch { Owner = e, Pts = loops, Z = Len(x, "base", z) + h });
        }
        if (e is BuildingPad pad) { pad.Pts = loops; pad.Z = Len(x, "base", z); }
        else if (loops.Count > 0 && h > 0) lumps.Add(Element.Extrude(loops, Len(x, "base", z), h));
        if (lumps.Count > 0) e.Shape = new Solid(lumps.SelectMany(l => l.Lumps).ToList());
        if (e is FamilyInstance)
        {
            string symbol = A(x, "symbol") ?? A(x, "name") ?? "Type";
            var fs = doc.AllElements.OfType<FamilySymbol>().FirstOrDefault(f => f.Name == symbol && f.CatId == e.CatId) ?? doc.Add(new FamilySymbol { CatId = e.CatId });
            fs.Name = symbol;
            e.TypeId = fs.Id;
        }
        return e;
    }

    // a rule: a text parameter that equals the value (case-insensitive), the one evaluator the stand-in keeps
    static FilterRule Rule(Document doc, XElement r)
    {
        string param = A(r, "param");
        var pid = Enum.TryParse(param, out BuiltInParameter bip) ? new ElementId(bip) : Id(param);
        InternalDefinition def = Def(doc, pid) ?? throw new FormatException("Unknown rule parameter " + param);
        if (def.Storage != StorageType.String || (A(r, "evaluator") ?? "equals") != "equals") throw new FormatException("Only text rules that equal a value are read: " + param);
        return new FilterStringRule(new ParameterValueProvider(pid), new FilterStringEquals(), A(r, "value") ?? "");
    }

    static XElement SaveRule(FilterRule rule)
    {
        ElementId pid = rule.GetRuleParameter();
        return new XElement("Rule", X("param", pid.Value < 0 ? ((BuiltInParameter)pid.Value).ToString() : pid.Value.ToString(Inv)),
            X("evaluator", "equals"), X("value", ((FilterStringRule)rule).RuleString));
    }

    internal static void Save(Document doc, string path)
    {
        string full = Path.GetFullPath(path);
        var root = new XElement("Model", X("units", UnitUtils.Info(doc.UnitsOf.LengthUnit).Symbol), X("elevation", F(doc.BaseElevation)));
        if (!doc.IsLinked && doc.Application.OpenSharedParameterFile() is DefinitionFile file)
            root.Add(new XElement("SharedParameterFile", X("name", file.Filename), file.Groups.Select(g => new XElement("Group", X("name", g.Name),
                g.Definitions.List.Select(d => new XElement("Definition", X("name", d.Name), X("guid", d.GUID), X("type", TypeName(d.Spec))))))));
        foreach (Category c in doc.Settings.Categories.SelectMany(c => c.Subs))
            root.Add(new XElement("Subcategory", X("id", c.Id.Value), X("parent", CatName(c.Parent.Id)), X("name", c.Name),
                X("material", c.Material?.Id.Value)));
        foreach (Element e in doc.AllElements)
        {
            XElement x = Save(doc, e, Path.GetDirectoryName(full));
            if (x == null) continue;
            x.ReplaceAttributes(X("id", e.Id.Value), X("name", e is SpatialElement || e.Name.Length == 0 ? null : e.Name), x.Attributes().ToList(),
                X("category", x.Name == "Element" ? CatName(e.CatId) : null), X("level", e.LevelId.Value < 0 ? null : e.LevelId),
                X("group", e.GroupId.Value < 0 ? null : e.GroupId));
            foreach (var (tag, owner) in new[] { ("Param", e), ("TypeParam", doc.GetElement(e.TypeId)) })
                foreach (InternalDefinition d in owner?.Definitions().Where(d => !d.ReadOnly && owner.Values.ContainsKey(d)
                    && d.Bip != BuiltInParameter.ROOM_NAME && d.Bip != BuiltInParameter.ROOM_NUMBER && d.Bip != BuiltInParameter.LEVEL_ELEV) ?? new InternalDefinition[0])
                    x.Add(new XElement(tag, X("name", d.Name), X("id", d.Id.Value), X("value", Text(d, owner.Values[d]) ?? "")));
            EntityFile.Save(e, x);
            root.Add(x);
        }
        root.Add(new XElement("Selection", X("ids", string.Join(",", doc.SelectionIds.Select(i => i.Value)))));
        new XDocument(root).Save(full);
    }

    static XElement Save(Document doc, Element e, string dir)
    {
        switch (e)
        {
            case ParameterElement pe:
                var b = doc.ParameterBindings.Items.FirstOrDefault(i => i.Def == pe.Def)?.Binding as ElementBinding;
                return new XElement("Parameter", X("type", TypeName(pe.Def.Spec)), X("guid", pe.Def.Guid),
                    Flag("varies", pe.Def.Varies), X("instance", b is TypeBinding ? "false" : null),
                    X("categories", b == null ? null : string.Join(",", b.Categories.Select(c => CatName(c.Id)))));
            case Level l:
                return new XElement("Level", X("elevation", F(l.Elevation)), X("min", P(l.Min)), X("max", P(l.Max)));
            case SpatialElement s:
                return new XElement(s.GetType().Name, X("name", s.ValueOf(InternalDefinition.BuiltIn(BuiltInParameter.ROOM_NAME)) ?? ""),
                    X("number", s.Number), X("height", F(s.Height)), X("baseOffset", F(s.Offset)),
                    X("point", s.Point == null ? null : P(s.Point)), s.Pts.Select(LoopX));
            case FloorType ft:
                return new XElement("FloorType", ft.Layers.Select(y => new XElement("Layer", X("width", F(y.Width)), Flag("core", y.Core))));
            case ParameterFilterElement f:
                var rules = new List<FilterRule>();
                void Collect(ElementFilter ef) { if (ef is ElementLogicalFilter lf) lf.GetFilters().ToList().ForEach(Collect); else if (ef is ElementParameterFilter pf) rules.AddRange(pf.GetRules()); }
                Collect(f.Filter);
                return new XElement("Filter", X("categories", string.Join(",", f.Categories.Select(CatName))), rules.Select(SaveRule));
            case RevitLinkInstance li:
                string file = li.Linked == null ? li.File : Uri.UnescapeDataString(new Uri(dir + Path.DirectorySeparatorChar).MakeRelativeUri(new Uri(li.Linked.PathName)).ToString());
                return new XElement("Link", X("file", file), X("origin", P(li.Placement.Origin)),
                    X("rotation", G(Math.Atan2(li.Placement.BasisX.Y, li.Placement.BasisX.X) * 180 / Math.PI)));
            case View v:
                return new XElement("View", X("type", v.ViewType), X("style", v.DisplayStyle), Flag("template", v.IsTemplate),
                    Flag("annotationsHidden", v.AreAnnotationCategoriesHidden), Flag("sectionBox", v is View3D v3 && v3.IsSectionBoxActive),
                    X("hidden", string.Join(",", v.Hidden.Select(h => CatName(new ElementId(h))))));
            case FilledRegion fr:
                return new XElement("FilledRegion", X("type", fr.TypeId.Value), X("view", fr.OwnerViewId.Value), X("base", F(fr.Z)), fr.Pts.Select(LoopX));
            case FilledRegionType or Material or DataStorage: return new XElement(e.GetType().Name);
            case ElementType or Sketch or GraphicsStyle: return null;
        }
        var x = new XElement("Element", X("class", Classes.First(c => c.IsInstanceOfType(e)).Name));
        if (e is FamilyInstance fi && fi.Symbol != null) x.SetAttributeValue("symbol", fi.Symbol.Name);
        Sketch sketch = doc.AllElements.OfType<Sketch>().FirstOrDefault(k => k.Owner == e);
        if (e is Floor && sketch != null && e.Shape?.GetBoundingBox() is BoundingBoxXYZ box)
            x.Add(X("type", e.TypeId.Value), X("base", F(box.Min.Z)), X("height", F(box.Max.Z - box.Min.Z)), sketch.Pts.Select(LoopX));
        else if (e is BuildingPad pad) x.Add(X("base", F(pad.Z)), pad.Pts.Select(LoopX));
        else if (e.Shape != null)
            x.Add(e.Shape.Lumps.Select(l => new XElement("Extrusion", X("dir", P(l.D)), l.Loops.Select(c => LoopX(c.Select(k => k.GetEndPoint(0)))))));
        return x;
    }
}
