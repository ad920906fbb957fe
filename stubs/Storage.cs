// Stand-in for the Revit API (no registry serves it): plain working replacement, see README.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;
using RX = Autodesk.Revit.Exceptions;

namespace Autodesk.Revit.DB
{
    public partial class Element
    {
        internal Dictionary<Guid, Entity> xsEntities;

        public Entity GetEntity(Schema schema)
        {
            if (schema == null) throw new RX.ArgumentNullException("schema");
            return xsEntities != null && xsEntities.TryGetValue(schema.GUID, out var e) ? e.Copy() : new Entity();
        }

        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid()) throw new RX.ArgumentException("The entity is not valid.");
            var map = xsEntities ??= new Dictionary<Guid, Entity>();
            var g = entity.Schema.GUID;
            map.TryGetValue(g, out var old);
            Document.Modified(() => { if (old == null) map.Remove(g); else map[g] = old; });
            map[g] = entity.Copy();
        }

        public bool DeleteEntity(Schema schema)
        {
            if (schema == null) throw new RX.ArgumentNullException("schema");
            if (xsEntities == null || !xsEntities.TryGetValue(schema.GUID, out var old)) return false;
            var map = xsEntities;
            Document.Modified(() => map[schema.GUID] = old);
            map.Remove(schema.GUID);
            return true;
        }
    }
}

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public = 1, Vendor = 2 }

    public class DataStorage : Element
    {
        internal DataStorage() { }
        public static DataStorage Create(Document document) => document.Add(new DataStorage());
    }

    public class Schema
    {
        static readonly Dictionary<Guid, Schema> known = new();
        internal readonly List<Field> fields = new();
        internal Schema(Guid guid) { GUID = guid; }
        public Guid GUID { get; }
        public string SchemaName { get; internal set; }
        public Field GetField(string fieldName) => fields.FirstOrDefault(f => f.FieldName == fieldName);
        public IList<Field> ListFields() => fields.ToList();
        public static Schema Lookup(Guid guid) { lock (known) return known.TryGetValue(guid, out var s) ? s : null; }
        // as Revit's SchemaBuilder.Finish, a GUID already registered in the session is refused
        internal static Schema Register(Schema s) { lock (known) return known.ContainsKey(s.GUID) ? throw new RX.InvalidOperationException("A different Schema with a matching identity already exists.") : known[s.GUID] = s; }
    }

    public class Field
    {
        internal Field(string name, Type keyType, Type valueType) { FieldName = name; KeyType = keyType; ValueType = valueType; }
        public string FieldName { get; }
        public Type KeyType { get; }
        public Type ValueType { get; }
        public string Documentation { get; internal set; }
        internal Type ApiType => KeyType != null ? typeof(IDictionary<,>).MakeGenericType(KeyType, ValueType) : ValueType;
    }

    public class FieldBuilder
    {
        readonly Field field;
        internal FieldBuilder(Field f) { field = f; }
        public FieldBuilder SetDocumentation(string documentation) { field.Documentation = documentation; return this; }
    }

    public class SchemaBuilder : IDisposable
    {
        /// <summary>
        /// Unlike Revit, which also accepts XYZ, UV and Entity as field and map value types, this
        /// stub refuses them as "not supported".
        /// </summary>
        static readonly Type[] valueTypes = { typeof(string), typeof(int), typeof(short), typeof(byte), typeof(bool), typeof(double), typeof(float), typeof(Guid), typeof(ElementId) };
        Schema schema;

        public SchemaBuilder(Guid guid)
        {
            if (guid == Guid.Empty) throw new RX.ArgumentException("The guid value is invalid.");
            schema = new Schema(guid);
        }
        Schema S => schema ?? throw new RX.InvalidOperationException("The SchemaBuilder has already finished building the Schema.");
        public SchemaBuilder SetSchemaName(string schemaName) { S.SchemaName = Name(schemaName); return this; }
        // access levels only guard other vendors' add-ins, which the stand-in does not load
        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel) => this;
        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel) => this;
        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Add(fieldName, null, fieldType);
        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType) => Add(fieldName, keyType, valueType);

        internal FieldBuilder Add(string name, Type key, Type value)
        {
            if (S.GetField(Name(name)) != null) throw new RX.ArgumentException("The field name is already used: " + name);
            if (!valueTypes.Contains(value) || key != null && !valueTypes.Contains(key) || key == typeof(double) || key == typeof(float))
                throw new RX.ArgumentException("The field type is not supported.");
            var f = new Field(name, key, value);
            S.fields.Add(f);
            return new FieldBuilder(f);
        }

        static string Name(string n) => n != null && System.Text.RegularExpressions.Regex.IsMatch(n, "^[A-Za-z][A-Za-z0-9_]*$") ? n
            : throw new RX.ArgumentException("Not a valid schema or field name: " + n);

        public Schema Finish()
        {
            if (string.IsNullOrEmpty(S.SchemaName)) throw new RX.InvalidOperationException("The schema name is not set.");
            var s = Schema.Register(S);
            schema = null;
            return s;
        }
        public void Dispose() { }
    }

    public class Entity
    {
        readonly Dictionary<string, object> values = new();
        public Entity() { }
        public Entity(Schema schema) { Schema = schema ?? throw new RX.ArgumentNullException("schema"); }
        public Schema Schema { get; }
        public bool IsValid() => Schema != null;

        Field Check(string fieldName, Type t)
        {
            if (Schema == null) throw new RX.InvalidOperationException("The entity is not valid.");
            var f = Schema.GetField(fieldName) ?? throw new RX.ArgumentException("No field named " + fieldName + " in the schema.");
            if (t != f.ApiType) throw new RX.ArgumentException("The field " + fieldName + " is of type " + f.ApiType + ", not " + t + ".");
            return f;
        }

        public T Get<T>(string fieldName)
        {
            var f = Check(fieldName, typeof(T));
            return (T)(values.TryGetValue(fieldName, out var v) ? CopyOf(v) : Default(f));
        }

        public void Set<T>(string fieldName, T value)
        {
            Check(fieldName, typeof(T));
            if (value == null) throw new RX.ArgumentNullException("value");
            values[fieldName] = CopyOf(value);
        }

        internal Entity Copy()
        {
            var e = new Entity(Schema);
            foreach (var kv in values) e.values[kv.Key] = CopyOf(kv.Value);
            return e;
        }
        internal object Raw(string name) => values.TryGetValue(name, out var v) ? v : null;
        internal void SetRaw(string name, object v) => values[name] = v;

        internal static object Default(Field f) => f.KeyType != null
            ? Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(f.KeyType, f.ValueType))
            : f.ValueType == typeof(string) ? "" : f.ValueType == typeof(ElementId) ? ElementId.InvalidElementId
            : f.ValueType.IsValueType ? Activator.CreateInstance(f.ValueType) : null;

        static object CopyOf(object v)
        {
            var map = v.GetType().GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IDictionary<,>));
            return map == null ? v : Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(map.GetGenericArguments()), v);
        }
    }

    // Writes/reads an element's entities (with their schemas) inside the element's XML in the model file.
    internal static class EntityFile
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        internal static void Save(Element e, XElement into)
        {
            if (e.xsEntities == null) return;
            foreach (var en in e.xsEntities.Values)
            {
                var s = en.Schema;
                var x = new XElement("Entity", new XAttribute("schema", s.GUID), new XAttribute("name", s.SchemaName ?? ""));
                foreach (var f in s.ListFields())
                {
                    var fx = new XElement("Field", new XAttribute("name", f.FieldName), new XAttribute("type", f.ValueType.Name));
                    if (f.KeyType != null) fx.SetAttributeValue("key", f.KeyType.Name);
                    if (f.Documentation != null) fx.SetAttributeValue("doc", f.Documentation);
                    var v = en.Raw(f.FieldName);
                    if (v is IDictionary d)
                        foreach (DictionaryEntry kv in d) fx.Add(new XElement("Item", new XAttribute("key", Text(kv.Key)), new XAttribute("value", Text(kv.Value))));
                    else if (v != null) fx.SetAttributeValue("value", Text(v));
                    x.Add(fx);
                }
                into.Add(x);
            }
        }

        internal static void Load(Element e, XElement from)
        {
            foreach (var x in from.Elements("Entity"))
            {
                var guid = new Guid((string)x.Attribute("schema"));
                var s = Schema.Lookup(guid);
                if (s == null)
                {
                    var b = new SchemaBuilder(guid).SetSchemaName((string)x.Attribute("name"));
                    foreach (var fx in x.Elements("Field"))
                    {
                        var fb = b.Add((string)fx.Attribute("name"), TypeOf((string)fx.Attribute("key")), TypeOf((string)fx.Attribute("type")));
                        if (fx.Attribute("doc") != null) fb.SetDocumentation((string)fx.Attribute("doc"));
                    }
                    s = b.Finish();
                }
                var en = new Entity(s);
                foreach (var fx in x.Elements("Field"))
                {
                    var f = s.GetField((string)fx.Attribute("name"));
                    if (f == null) continue;
                    var v = Entity.Default(f);
                    if (v is IDictionary d)
                        foreach (var i in fx.Elements("Item")) d[Parse(f.KeyType, (string)i.Attribute("key"))] = Parse(f.ValueType, (string)i.Attribute("value"));
                    else if (fx.Attribute("value") != null) v = Parse(f.ValueType, (string)fx.Attribute("value"));
                    else continue;
                    en.SetRaw(f.FieldName, v);
                }
                (e.xsEntities ??= new Dictionary<Guid, Entity>())[guid] = en;
            }
        }

        static string Text(object v) => v switch
        {
            ElementId id => id.Value.ToString(Inv),
            double d => d.ToString("R", Inv),
            float f => f.ToString("R", Inv),
            IFormattable f => f.ToString(null, Inv),
            _ => v.ToString(),
        };

        static Type TypeOf(string name) => name == null ? null : name == "ElementId" ? typeof(ElementId) : Type.GetType("System." + name, true);

        static object Parse(Type t, string s)
        {
            if (t == typeof(ElementId)) return new ElementId(long.Parse(s, Inv));
            if (t == typeof(string)) return s ?? "";
            if (t == typeof(Guid)) return new Guid(s);
            return Convert.ChangeType(s, t, Inv);
        }
    }
}
