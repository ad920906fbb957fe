// Stand-in for the Revit API (no registry serves it): plain working replacement, see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.Revit.ApplicationServices;
using RX = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB;

public class ElementId : IComparable<ElementId>, IEquatable<ElementId>
{
    public static readonly ElementId InvalidElementId = new(-1L);
    public ElementId(long id) { Value = id; }
    public ElementId(BuiltInCategory id) { Value = (long)id; }
    public ElementId(BuiltInParameter id) { Value = (long)id; }
    public long Value { get; }
    public int CompareTo(ElementId other) => Value.CompareTo(other.Value);
    public bool Equals(ElementId other) => other is object && other.Value == Value;
    public override bool Equals(object obj) => Equals(obj as ElementId);
    public override int GetHashCode() => Value.GetHashCode();
    public override string ToString() => Value.ToString();
    public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    public static bool operator <(ElementId a, ElementId b) => a.Value < b.Value;
    public static bool operator >(ElementId a, ElementId b) => a.Value > b.Value;
}

public class Document
{
    readonly SortedDictionary<long, Element> elements = new();
    // open transaction groups, transactions and sub-transactions, innermost last, each with the undo actions of its changes
    readonly List<(object Owner, List<Action> Undo)> scopes = new();
    long next = 1;
    internal bool Loading;
    internal readonly Units UnitsOf;
    internal double BaseElevation;
    internal List<ElementId> SelectionIds = new();

    internal Document(Application app, string path, bool linked, ForgeTypeId lengthUnit)
    {
        Application = app;
        PathName = path;
        IsLinked = linked;
        UnitsOf = new Units(lengthUnit);
        Settings = new Settings(this);
        ParameterBindings = new BindingMap(this);
    }

    public Application Application { get; }
    public string PathName { get; private set; }
    public bool IsLinked { get; }
    /// <summary>
    /// Always false here; Revit reports true for a document that was opened read-only.
    /// </summary>
    public bool IsReadOnly => false;
    /// <summary>
    /// Always false here, so no document counts as workshared; Revit reports true for a workshared
    /// model.
    /// </summary>
    public bool IsWorkshared => false;
    public bool IsModifiable => scopes.Any(s => s.Owner is Transaction);
    public Settings Settings { get; }
    public BindingMap ParameterBindings { get; }
    /// <summary>
    /// Revit returns the view that is active in the user interface; this stub has no interface, so
    /// it picks the first non-template view by element id, with floor plans first.
    /// </summary>
    public View ActiveView => elements.Values.OfType<View>().Where(v => !v.IsTemplate).OrderBy(v => v.ViewType != ViewType.FloorPlan).FirstOrDefault();
    public ProjectLocation ActiveProjectLocation => new(BaseElevation);
    public Units GetUnits() => UnitsOf;
    public WorksetTable GetWorksetTable() => new();
    public WorksetId GetWorksetId(ElementId id) => WorksetId.InvalidWorksetId;
    /// <summary>
    /// Empty here; Revit updates the model's derived data, such as geometry.
    /// </summary>
    public void Regenerate() { }
    public void SaveAs(string filepath) { ModelFile.Save(this, filepath); PathName = Path.GetFullPath(filepath); }
    public Element GetElement(ElementId id) => id != null && elements.TryGetValue(id.Value, out Element e) ? e : null;
    public Element GetElement(Reference reference) => GetElement(reference?.ElementId);

    internal IEnumerable<Element> AllElements => elements.Values.ToList();
    internal T Add<T>(T e) where T : Element
    {
        Modified(() => elements.Remove(e.Id.Value));
        return Put(e, next);
    }
    internal T Put<T>(T e, long id) where T : Element
    {
        e.Id = new ElementId(id);
        e.Document = this;
        elements[id] = e;
        Reserve(id);
        return e;
    }
    internal void Reserve(long id) { next = Math.Max(next, id + 1); }
    internal long NextId() => next++;

    internal void Modified(Action undo)
    {
        if (Loading) return;
        if (!IsModifiable) throw new RX.InvalidOperationException("Modification outside of transaction");
        scopes[scopes.Count - 1].Undo.Add(undo);
    }

    // kind: 0 transaction or group (none may be open), 1 sub-transaction (needs an open transaction)
    internal TransactionStatus Open(object owner, TransactionStatus status, int kind)
    {
        if (status != TransactionStatus.Uninitialized) throw new RX.InvalidOperationException("It has already been started.");
        if (IsLinked) throw new RX.InvalidOperationException("A linked document cannot be modified.");
        if (IsModifiable != (kind == 1)) throw new RX.InvalidOperationException(kind == 1 ? "No transaction is open." : "A transaction is already open.");
        scopes.Add((owner, new List<Action>()));
        return TransactionStatus.Started;
    }

    // commit passes the undo actions to the enclosing scope; rollback runs them backwards
    internal TransactionStatus Close(object owner, bool commit)
    {
        if (scopes.Count == 0 || scopes[scopes.Count - 1].Owner != owner) throw new RX.InvalidOperationException("It is not the innermost open one.");
        var undo = scopes[scopes.Count - 1].Undo;
        scopes.RemoveAt(scopes.Count - 1);
        if (!commit) for (int i = undo.Count - 1; i >= 0; i--) undo[i]();
        else if (scopes.Count > 0) scopes[scopes.Count - 1].Undo.AddRange(undo);
        return commit ? TransactionStatus.Committed : TransactionStatus.RolledBack;
    }

    public ICollection<ElementId> Delete(ElementId elementId) => Delete(new List<ElementId> { elementId });
    public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
    {
        var gone = new List<ElementId>();
        foreach (ElementId id in elementIds.ToList().Where(i => !gone.Contains(i)))
        {
            Element e = GetElement(id) ?? throw new RX.ArgumentException("The element " + id + " does not exist.");
            foreach (Element dependent in elements.Values.Where(x => x.Owner == e).ToList()) gone.AddRange(Delete(dependent.Id));
            if (e is ParameterElement pe) ParameterBindings.Remove(pe.Def);
            Modified(() => elements[e.Id.Value] = e);
            elements.Remove(e.Id.Value);
            gone.Add(id);
        }
        return gone;
    }
}

public class Transaction : IDisposable
{
    readonly Document doc;
    TransactionStatus status;
    /// <summary>
    /// The name is ignored; Revit uses it to label the entry in the undo list.
    /// </summary>
    public Transaction(Document document, string name) { doc = document ?? throw new RX.ArgumentNullException("document"); }
    public TransactionStatus Start() => status = doc.Open(this, status, 0);
    public TransactionStatus Commit() => status = doc.Close(this, true);
    public TransactionStatus RollBack() => status = doc.Close(this, false);
    public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
}

public class SubTransaction : IDisposable
{
    readonly Document doc;
    TransactionStatus status;
    public SubTransaction(Document document) { doc = document ?? throw new RX.ArgumentNullException("document"); }
    public TransactionStatus Start() => status = doc.Open(this, status, 1);
    public TransactionStatus Commit() => status = doc.Close(this, true);
    public TransactionStatus RollBack() => status = doc.Close(this, false);
    public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
}

public class TransactionGroup : IDisposable
{
    readonly Document doc;
    TransactionStatus status;
    public TransactionGroup(Document document, string name) { doc = document ?? throw new RX.ArgumentNullException("document"); }
    public TransactionStatus Start() => status = doc.Open(this, status, 0);
    public TransactionStatus Commit() => status = doc.Close(this, true);
    /// <summary>
    /// Same as Commit here; Revit also merges the group's transactions into a single undo entry.
    /// </summary>
    public TransactionStatus Assimilate() => Commit();
    public TransactionStatus RollBack() => status = doc.Close(this, false);
    public void Dispose() { if (status == TransactionStatus.Started) RollBack(); }
}

public class Settings
{
    internal Settings(Document doc) { Categories = new Categories(doc); }
    public Categories Categories { get; }
}

public class Categories : IEnumerable<Category>
{
    readonly Document doc;
    readonly Dictionary<long, Category> builtIn = new();
    internal Categories(Document doc) { this.doc = doc; }

    // any BuiltInCategory value (named after its member, e.g. OST_GenericModel -> "Generic Model") or a subcategory id
    internal Category Get(ElementId id)
    {
        if (id == null || id.Value >= 0) return builtIn.Values.SelectMany(c => c.Subs).FirstOrDefault(c => c.Id == id);
        if (id.Value == -1) return null;
        if (!builtIn.TryGetValue(id.Value, out Category c))
        {
            string n = Enum.GetName(typeof(BuiltInCategory), (BuiltInCategory)id.Value);
            builtIn[id.Value] = c = new Category(doc, id, n == null ? id.ToString() : Regex.Replace(n.Substring(4), "(?<=[a-z])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " "), null);
        }
        return c;
    }
    public Category get_Item(BuiltInCategory categoryId) => Get(new ElementId(categoryId));

    public Category NewSubcategory(Category parentCategory, string name)
    {
        if (parentCategory.Parent != null || string.IsNullOrWhiteSpace(name) || parentCategory.SubCategories.Contains(name))
            throw new RX.ArgumentException("The subcategory " + name + " cannot be created.");
        var c = new Category(doc, new ElementId(doc.NextId()), name, parentCategory);
        doc.Modified(() => parentCategory.Subs.Remove(c));
        parentCategory.Subs.Add(c);
        return c;
    }

    /// <summary>
    /// Yields a category for every BuiltInCategory member except INVALID; Revit's collection holds
    /// only the document's own top-level categories.
    /// </summary>
    public IEnumerator<Category> GetEnumerator() =>
        Enum.GetValues(typeof(BuiltInCategory)).Cast<BuiltInCategory>().Where(b => b != BuiltInCategory.INVALID).Select(get_Item).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class Category
{
    readonly Document doc;
    internal readonly List<Category> Subs = new();
    readonly Dictionary<GraphicsStyleType, GraphicsStyle> styles = new();
    internal ElementId MaterialId = ElementId.InvalidElementId;

    internal Category(Document doc, ElementId id, string name, Category parent) { this.doc = doc; Id = id; Name = name; Parent = parent; }
    public ElementId Id { get; }
    public string Name { get; }
    public Category Parent { get; }
    public BuiltInCategory BuiltInCategory => Id.Value < 0 ? (BuiltInCategory)Id.Value : BuiltInCategory.INVALID;
    public CategoryNameMap SubCategories => new(Subs);
    /// <summary>
    /// Only levels and views count as Annotation here; Revit also classes other categories, such as
    /// text notes and dimensions, as Annotation.
    /// </summary>
    public CategoryType CategoryType => Parent?.CategoryType
        ?? (BuiltInCategory == BuiltInCategory.OST_Levels || BuiltInCategory == BuiltInCategory.OST_Views ? CategoryType.Annotation : CategoryType.Model);
    public Material Material
    {
        get => doc.GetElement(MaterialId) as Material;
        set { ElementId old = MaterialId; doc.Modified(() => MaterialId = old); MaterialId = value?.Id ?? ElementId.InvalidElementId; }
    }
    public GraphicsStyle GetGraphicsStyle(GraphicsStyleType graphicsStyleType) => styles.TryGetValue(graphicsStyleType, out GraphicsStyle s) ? s
        : styles[graphicsStyleType] = doc.Put(new GraphicsStyle(this), doc.NextId());
    public static Category GetCategory(Document document, ElementId categoryId) => document.Settings.Categories.Get(categoryId);
}

public class CategorySet : IEnumerable<Category>
{
    readonly List<Category> list = new();
    public bool IsEmpty => list.Count == 0;
    public bool Contains(Category item) => item != null && list.Any(c => c.Id == item.Id);
    public bool Insert(Category item)
    {
        if (Contains(item ?? throw new RX.ArgumentNullException("item"))) return false;
        list.Add(item);
        return true;
    }
    public IEnumerator<Category> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public class CategoryNameMap : IEnumerable<Category>
{
    readonly List<Category> list;
    internal CategoryNameMap(List<Category> list) { this.list = list.ToList(); }
    public bool Contains(string key) => list.Any(c => c.Name == key);
    public IEnumerator<Category> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
