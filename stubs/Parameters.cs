// Stand-in for the Revit API (no registry serves it): plain working replacement, see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RX = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB;

public abstract class Definition
{
    internal ForgeTypeId Spec;
    public string Name { get; internal set; }
    public ForgeTypeId GetDataType() => Spec;
}

public class InternalDefinition : Definition
{
    internal BuiltInParameter Bip = BuiltInParameter.INVALID;
    internal ParameterElement Owner;
    internal Guid? Guid;
    internal bool ReadOnly, Varies;
    internal StorageType Storage => Spec == SpecTypeId.String.Text ? StorageType.String : Spec == SpecTypeId.Boolean.YesNo || Spec == SpecTypeId.Int.Integer
        ? StorageType.Integer : Spec.Empty() ? StorageType.ElementId : StorageType.Double;
    public ElementId Id => Owner?.Id ?? new ElementId(Bip);
    public bool VariesAcrossGroups => Varies;

    /// <summary>
    /// It always returns an empty list here and leaves every element's values as they are, while
    /// Revit returns the ids of the elements the change affected.
    /// </summary>
    public ICollection<ElementId> SetAllowVaryBetweenGroups(Document document, bool allowVaryBetweenGroups)
    {
        if (Owner == null) throw new RX.InvalidOperationException("The parameter " + Name + " cannot vary between groups.");
        bool old = Varies;
        document.Modified(() => Varies = old);
        Varies = allowVaryBetweenGroups;
        return new List<ElementId>();
    }

    /// <summary>
    /// Only these four built-in parameters exist in this stub, so get_Parameter gives null for any
    /// other BuiltInParameter, while Revit defines far more.
    /// </summary>
    static readonly Dictionary<BuiltInParameter, InternalDefinition> builtIns = new[]
    {
        B(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, "Comments", SpecTypeId.String.Text),
        B(BuiltInParameter.ROOM_NAME, "Name", SpecTypeId.String.Text), B(BuiltInParameter.ROOM_NUMBER, "Number", SpecTypeId.String.Text),
        B(BuiltInParameter.LEVEL_ELEV, "Elevation", SpecTypeId.Length),
    }.ToDictionary(d => d.Bip);
    static InternalDefinition B(BuiltInParameter bip, string name, ForgeTypeId spec, bool ro = false) => new() { Bip = bip, Name = name, Spec = spec, ReadOnly = ro, Varies = true };
    internal static InternalDefinition BuiltIn(BuiltInParameter bip) => builtIns.TryGetValue(bip, out var d) ? d : null;
}

public class ExternalDefinition : Definition
{
    public Guid GUID { get; internal set; }
}

public class ExternalDefinitionCreationOptions
{
    public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType) { Name = name; Type = dataType; }
    internal ForgeTypeId Type;
    public string Name { get; set; }
    public Guid GUID { get; set; }
    public bool Visible { get; set; } = true;
    public bool UserModifiable { get; set; } = true;
    public bool HideWhenNoValue { get; set; }
    public string Description { get; set; } = "";
}

public class DefinitionFile
{
    internal DefinitionFile(string filename) { Filename = filename; Groups = new DefinitionGroups(); }
    public string Filename { get; }
    public DefinitionGroups Groups { get; }
}

public class DefinitionGroups : IEnumerable<DefinitionGroup>
{
    readonly List<DefinitionGroup> list = new();
    internal DefinitionGroups() { }
    public DefinitionGroup this[string name] => list.FirstOrDefault(g => g.Name == name);
    public DefinitionGroup Create(string name)
    {
        if (this[name] != null) throw new RX.ArgumentException("The group " + name + " already exists.");
        var g = new DefinitionGroup(this, name);
        list.Add(g);
        return g;
    }
    public IEnumerator<DefinitionGroup> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class DefinitionGroup
{
    internal DefinitionGroup(DefinitionGroups owner, string name) { Name = name; Definitions = new Definitions(owner); }
    public string Name { get; }
    public Definitions Definitions { get; }
}

public class Definitions : IEnumerable<Definition>
{
    readonly DefinitionGroups groups;
    internal readonly List<ExternalDefinition> List = new();
    internal Definitions(DefinitionGroups groups) { this.groups = groups; }
    public Definition this[string name] => List.FirstOrDefault(d => d.Name == name);
    /// <summary>
    /// Visible, UserModifiable, HideWhenNoValue and Description are ignored, and nothing is written
    /// to the file named by the DefinitionFile, while Revit stores these settings in the shared
    /// parameter file.
    /// </summary>
    public Definition Create(ExternalDefinitionCreationOptions o)
    {
        Guid guid = o.GUID == Guid.Empty ? Guid.NewGuid() : o.GUID;
        if (string.IsNullOrWhiteSpace(o.Name) || this[o.Name] != null || groups.SelectMany(g => g.Definitions.List).Any(d => d.GUID == guid))
            throw new RX.ArgumentException("The name or GUID of " + o.Name + " is empty or already in use.");
        var d = new ExternalDefinition { Name = o.Name, Spec = o.Type, GUID = guid };
        List.Add(d);
        return d;
    }
    public IEnumerator<Definition> GetEnumerator() => List.Cast<Definition>().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public abstract class Binding { }
public abstract class ElementBinding : Binding { public CategorySet Categories { get; set; } = new(); }
public class InstanceBinding : ElementBinding { public InstanceBinding(CategorySet categories) { Categories = categories; } }
public class TypeBinding : ElementBinding { public TypeBinding(CategorySet categories) { Categories = categories; } }

public class BindingMap : IEnumerable
{
    internal class Item { public InternalDefinition Def; public Binding Binding; }
    readonly Document doc;
    internal readonly List<Item> Items = new();
    internal BindingMap(Document doc) { this.doc = doc; }

    Item Find(Definition d) => d is ExternalDefinition x ? Items.FirstOrDefault(i => i.Def.Guid == x.GUID) : Items.FirstOrDefault(i => i.Def == d);

    /// <summary>
    /// The groupTypeId argument is ignored in this stub, while Revit uses it to place the parameter
    /// in that group.
    /// </summary>
    public bool Insert(Definition key, Binding item, ForgeTypeId groupTypeId)
    {
        if (key == null || item is not ElementBinding) throw new RX.ArgumentNullException(key == null ? "key" : "item");
        if (Find(key) != null) return false;
        InternalDefinition def = key is InternalDefinition d ? (d.Owner?.Document == doc ? d : throw new RX.ArgumentException("The definition cannot be bound in this document."))
            : (SharedParameterElement.Lookup(doc, ((ExternalDefinition)key).GUID) ?? doc.Add(new SharedParameterElement(key.Name, key.Spec, ((ExternalDefinition)key).GUID))).Def;
        Add(new Item { Def = def, Binding = item });
        return true;
    }

    /// <summary>
    /// groupTypeId is ignored here too, while Revit regroups the parameter.
    /// </summary>
    public bool ReInsert(Definition key, Binding item, ForgeTypeId groupTypeId)
    {
        Item old = Find(key);
        if (old == null) return Insert(key, item, groupTypeId);
        int i = Items.IndexOf(old);
        doc.Modified(() => Items[i] = old);
        Items[i] = new Item { Def = old.Def, Binding = item };
        return true;
    }

    public bool Remove(Definition key)
    {
        Item old = Find(key);
        if (old == null) return false;
        int i = Items.IndexOf(old);
        doc.Modified(() => Items.Insert(i, old));
        Items.RemoveAt(i);
        return true;
    }

    internal void Add(Item item)
    {
        doc.Modified(() => Items.Remove(item));
        Items.Add(item);
    }

    public DefinitionBindingMapIterator ForwardIterator() => new(Items.ToList());
    public IEnumerator GetEnumerator() => Items.Select(i => i.Binding).ToList().GetEnumerator();
}

public class DefinitionBindingMapIterator
{
    readonly List<BindingMap.Item> items;
    int i = -1;
    internal DefinitionBindingMapIterator(List<BindingMap.Item> items) { this.items = items; }
    public Definition Key => items[i].Def;
    public object Current => items[i].Binding;
    public bool MoveNext() => ++i < items.Count;
    public void Reset() { i = -1; }
}

public class ParameterElement : Element
{
    internal readonly InternalDefinition Def;
    internal ParameterElement(string name, ForgeTypeId spec, Guid? guid) { Def = new InternalDefinition { Name = name, Spec = spec, Owner = this, Guid = guid }; }
    public InternalDefinition GetDefinition() => Def;
    public override string Name { get => Def.Name; set => Def.Name = value; }
}

public class SharedParameterElement : ParameterElement
{
    internal SharedParameterElement(string name, ForgeTypeId spec, Guid guid) : base(name, spec, guid) { }
    public Guid GuidValue => Def.Guid.Value;
    public static SharedParameterElement Lookup(Document document, Guid guid) => document.AllElements.OfType<SharedParameterElement>().FirstOrDefault(s => s.GuidValue == guid);
}

public class Parameter
{
    readonly InternalDefinition def;
    internal Parameter(Element element, InternalDefinition definition) { Element = element; def = definition; }
    public Element Element { get; }
    public Definition Definition => def;
    public ElementId Id => def.Id;
    public StorageType StorageType => def.Storage;
    // a project parameter that does not vary between groups cannot be changed on a grouped element
    public bool IsReadOnly => def.ReadOnly || (def.Owner != null && !def.Varies && Element.GroupId != ElementId.InvalidElementId);
    object Raw => Element.ValueOf(def);
    public bool HasValue => Raw is string s ? s.Length > 0 : Raw != null;
    public string AsString() => Raw as string;
    public int AsInteger() => Raw is int i ? i : 0;
    public double AsDouble() => Raw is double d ? d : 0;
    public ElementId AsElementId() => Raw as ElementId ?? ElementId.InvalidElementId;
    public string AsValueString() => StorageType switch
    {
        StorageType.Double => UnitFormatUtils.Format(Element.Document.GetUnits(), def.Spec, AsDouble(), false),
        StorageType.Integer => def.Spec == SpecTypeId.Boolean.YesNo ? (AsInteger() != 0 ? "Yes" : "No") : AsInteger().ToString(),
        StorageType.ElementId => Element.Document.GetElement(AsElementId())?.Name ?? "",
        _ => AsString(),
    };

    public bool Set(string value) => StorageType == StorageType.String && Put(value);
    public bool Set(int value) => StorageType == StorageType.Integer && Put(value);
    public bool Set(double value) => StorageType == StorageType.Double && Put(value);
    public bool Set(ElementId value) => StorageType == StorageType.ElementId && Put(value);
    bool Put(object value)
    {
        if (IsReadOnly) throw new RX.InvalidOperationException("The parameter is read-only.");
        if (def.Spec == SpecTypeId.Boolean.YesNo && value is int i && i != 0 && i != 1) throw new RX.ArgumentOutOfRangeException("value");
        Element.SetValue(def, value);
        return true;
    }
}

public class ParameterSet : IEnumerable<Parameter>
{
    readonly List<Parameter> list;
    internal ParameterSet(IEnumerable<Parameter> parameters) { list = parameters.ToList(); }
    public IEnumerator<Parameter> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public partial class Element
{
    internal readonly Dictionary<InternalDefinition, object> Values = new();

    // the built-in parameters this kind of element carries
    internal virtual IEnumerable<InternalDefinition> BuiltIns() => CatId == ElementId.InvalidElementId || this is ElementType || this is View
        ? Enumerable.Empty<InternalDefinition>() : new[] { InternalDefinition.BuiltIn(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS) };

    // built-in ones, then the ones bound to the element's category (instance bindings on instances, type bindings on types)
    internal List<InternalDefinition> Definitions() => BuiltIns().Concat(Document == null ? new InternalDefinition[0] : Document.ParameterBindings.Items
        .Where(i => ((ElementBinding)i.Binding).Categories.Any(c => c.Id == CatId) && (i.Binding is TypeBinding) == (this is ElementType)).Select(i => i.Def)).ToList();

    internal object ValueOf(InternalDefinition d) => Values.TryGetValue(d, out object v) ? v : null;
    internal void SetValue(InternalDefinition d, object value)
    {
        bool had = Values.TryGetValue(d, out object old);
        Document?.Modified(() => { if (had) Values[d] = old; else Values.Remove(d); });
        Values[d] = value;
    }

    Parameter P(InternalDefinition d) => d == null ? null : new Parameter(this, d);
    public Parameter get_Parameter(BuiltInParameter parameterId) => P(Definitions().FirstOrDefault(d => d.Bip == parameterId && d.Bip != BuiltInParameter.INVALID));
    public Parameter get_Parameter(Guid guid) => P(Definitions().FirstOrDefault(d => d.Guid == guid));
    public Parameter get_Parameter(Definition definition) => definition is ExternalDefinition x ? get_Parameter(x.GUID) : P(Definitions().FirstOrDefault(d => d == definition));
    public Parameter LookupParameter(string name) => P(Definitions().FirstOrDefault(d => d.Name == name));
    public ParameterSet Parameters => new(Definitions().Select(P));
}
