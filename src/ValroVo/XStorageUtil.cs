using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace ValroVo
{



    public class XStorageUtil
    {

        const string _dataFieldName = "DataFieldName";



        #region public method

        public static bool WriteMapFieldToStorage(string schemaName, string schemaGuidString, string dataStorageName, ElementId key, object data, Document document)
        {
            DataStorage dataStorage = GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, dataStorageName, key, data.GetType(), document);
            if (dataStorage == null)
                return false;

            return WriteDataMapFieldToElement(schemaName, schemaGuidString, key, data, dataStorage);
        }

        public static bool WriteMapFieldToStorage(string schemaName, string schemaGuidString, string dataStorageName, string key, object data, Document document)
        {
            DataStorage dataStorage = GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, dataStorageName, key, data.GetType(), document);
            if (dataStorage == null)
                return false;

            return WriteDataMapFieldToElement(schemaName, schemaGuidString, key, data, dataStorage);
        }

        public static bool WriteMapFieldToStorage(string schemaName, string schemaGuidString, string dataStorageName, IDictionary<string, string> data, Document document)
        {
            DataStorage dataStorage = GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, dataStorageName, document);
            if (dataStorage == null)
                return false;

            return WriteDataMapFieldToElement(schemaName, schemaGuidString, data, dataStorage);
        }


        public static bool WriteStringFieldToStorage(string schemaName, string schemaGuidString, string dataStorageName, object data, Document document)
        {
            bool result = false;
            DataStorage dataStorage = GetOrCreateStringFieldStorage(schemaName, schemaGuidString, dataStorageName, data.GetType(), document);
            if (dataStorage == null)
                return false;

            using (SubTransaction t = new SubTransaction(document))
            {
                t.Start();

                result = WriteStringFieldToElement(schemaName, schemaGuidString, data, dataStorage);

                t.Commit();
            }

            return result;
        }

        #endregion



        #region public funcs

        public static bool WriteMapFieldToElement(string schemaName, string schemaGuidString, ElementId key, object data, Document document)
        {
            bool result = false;
            Element element = document.GetElement(key);

            using (Transaction trans = new Transaction(element.Document, "save_data"))
            {
                try
                {
                    trans.Start();

                    Entity schemaEntity = null;
                    if (GetSchemaEntity(ref schemaEntity, schemaName, schemaGuidString, key, element, data.GetType()))
                    {
                        SetDataMapFieldOnSchemaEntity(element, key, schemaEntity, data);
                        result = true;
                    }

                    trans.Commit();
                }
                catch
                {
                    trans.RollBack();
                    return false;
                }
            }

            return result;
        }

        static bool GetSchemaEntity(ref Entity schemaEntity, string schemaName, string schemaGuidString, ElementId key, Element element, Type defaultDataType)
        {
            try
            {
                Schema schema = Schema.Lookup(new Guid(schemaGuidString));
                if (schema == null)
                    schema = CreateMapFieldSchema(schemaName, schemaGuidString, key, element, defaultDataType);

                if (schema == null)
                    return false;

                schemaEntity = element.GetEntity(schema);
                if (!schemaEntity.IsValid())
                {
                    DeleteDataFromElement(element, schemaGuidString);
                    schemaEntity = new Entity(schema);
                }
            }
            catch
            {
                throw;
            }
            return true;
        }

        #endregion



        #region dataStorage

        public static DataStorage GetOrCreateDataMapFieldStorage(string schemaName, string schemaGuid, string dataStorageName, ElementId key, Type dataType, Document document)
        {
            Element resultElement = null;

            using (SubTransaction t = new SubTransaction(document))
            {
                t.Start();

                resultElement = GetDataStorage(schemaGuid, dataStorageName, document);
                if (resultElement == null)
                {
                    resultElement = DataStorage.Create(document);
                    resultElement.Name = dataStorageName;
                    CreateMapFieldSchema(schemaName, schemaGuid, key, resultElement, dataType);
                }

                t.Commit();
            }

            if (resultElement != null)
                return resultElement as DataStorage;

            return null;
        }

        public static DataStorage GetOrCreateDataMapFieldStorage(string schemaName, string schemaGuid, string datastorageName, string key, Type dataType, Document document)
        {
            Element resultElement = null;

            using (SubTransaction t = new SubTransaction(document))
            {
                t.Start();

                resultElement = GetDataStorage(schemaGuid, datastorageName, document);
                if (resultElement == null)
                {
                    resultElement = DataStorage.Create(document);
                    resultElement.Name = datastorageName;
                    CreateMapFieldSchema(schemaName, schemaGuid, key, resultElement, dataType);
                }

                t.Commit();
            }

            if (resultElement != null)
                return resultElement as DataStorage;

            return null;
        }

        public static DataStorage GetOrCreateDataMapFieldStorage(string schemaName, string schemaGuid, string datastorageName, Document document)
        {
            Element resultElement = null;

            using (SubTransaction t = new SubTransaction(document))
            {
                t.Start();

                resultElement = GetDataStorage(schemaGuid, datastorageName, document);
                if (resultElement == null)
                {
                    resultElement = DataStorage.Create(document);
                    resultElement.Name = datastorageName;
                    CreateMapFieldSchema(schemaName, schemaGuid, resultElement);
                }

                t.Commit();
            }

            if (resultElement != null)
                return resultElement as DataStorage;

            return null;
        }

        public static DataStorage GetOrCreateStringFieldStorage(string schemaName, string schemaGuid, string dataStorageName, Type dataType, Document document)
        {
            Element resultElement = null;

            resultElement = GetDataStorage(schemaGuid, dataStorageName, document);
            if (resultElement == null)
            {
                resultElement = DataStorage.Create(document);
                resultElement.Name = dataStorageName;
                CreateStringFieldSchema(schemaName, schemaGuid, resultElement, dataType);
            }

            if (resultElement != null)
                return resultElement as DataStorage;

            return null;
        }
        public static DataStorage GetStringFieldStorage(string dataStorageName, string schemaGuid, Document document)
        {
            return GetDataStorage(schemaGuid, dataStorageName, document);
        }
        #endregion



        #region read datastorage

        public static T ReadDataFromDataMapFieldStorage_<T>(string schemaName, string schemaGuidString, string dataStorageName, ElementId key, Document document, bool create)
        {
            DataStorage dataStorage;
            if (create)
                dataStorage = GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, dataStorageName, key, typeof(T), document);
            else
                dataStorage = GetDataStorage(schemaGuidString, dataStorageName, document);
            if (dataStorage == null)
                return default(T);

            return ReadDataMapFieldFromElement<T>(schemaGuidString, key, dataStorage);
        }
        public static T ReadDataFromDataMapFieldStorage_<T>(string schemaName, string schemaGuidString, string dataStorageName, string key, Document document, bool create)
        {
            DataStorage dataStorage;
            if (create)
                dataStorage = GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, dataStorageName, key, typeof(T), document);
            else
                dataStorage = GetDataStorage(schemaGuidString, dataStorageName, document);
            if (dataStorage == null)
                return default(T);

            return ReadDataMapFieldFromElement<T>(schemaGuidString, key, dataStorage);
        }
        public static IDictionary<string, string> ReadDataDictionary_(string schemaName, string schemaGuidString, string dataStorageName, Document document, bool create)
        {
            DataStorage dataStorage;
            if (create)
                dataStorage = GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, dataStorageName, document);
            else
                dataStorage = GetDataStorage(schemaGuidString, dataStorageName, document);
            if (dataStorage == null)
                return new Dictionary<string, string>();

            return ReadDataDictionary_(schemaGuidString, dataStorage);
        }
        public static T ReadDataFromDataMapStringStorage_<T>(string schemaName, string schemaGuidString, string datastorageName, string key, Document document, bool create)
        {
            DataStorage dataStorage;
            if (create)
                dataStorage = GetOrCreateDataMapFieldStorage(schemaName, schemaGuidString, datastorageName, key, typeof(T), document);
            else
                dataStorage = GetDataStorage(schemaGuidString, datastorageName, document);
            if (dataStorage == null)
                return default(T);

            return ReadDataMapFieldFromElement<T>(schemaGuidString, key, dataStorage);
        }
        public static IDictionary<ElementId, string> ReadDataFromDataMapFieldStorage_(string schemaGuidString, string dataStorageName, Document document, bool readOnly)
        {
            DataStorage dataStorage = GetDataStorage(schemaGuidString, dataStorageName, document);
            if (dataStorage == null)
                return (null);

            return ReadDataMapFieldFromElement(schemaGuidString, dataStorage);
        }
        public static IDictionary<string, string> ReadDataFromDataMapStringStorage_(string schemaName, string schemaGuidString, string dataStorageName, Document document, bool readOnly)
        {
            DataStorage dataStorage = GetDataStorage(schemaGuidString, dataStorageName, document);
            if (dataStorage == null)
                return new Dictionary<string, string>();

            return ReadDataMapStringFromElement(schemaGuidString, dataStorage);
        }
        public static IDictionary<ElementId, string> ReadDataMapFieldFromElement(string schemaGuidString, Element element)
        {
            IDictionary<ElementId, string> data = new Dictionary<ElementId, string>();
            if (element == null)
                return data;

            Schema schema = Schema.Lookup(new Guid(schemaGuidString));
            if (schema == null)
                return data;

            Entity schemaEntity = element.GetEntity(schema);
            if (!schemaEntity.IsValid())
                return data;

#if REVIT2021
            return schemaEntity.Get<IDictionary<ElementId, string>>(_dataFieldName);
#else
            return schemaEntity.Get<IDictionary<ElementId, string>>(_dataFieldName);
#endif
        }
        public static IDictionary<string, string> ReadDataMapStringFromElement(string schemaGuidString, Element element)
        {
            IDictionary<string, string> data = new Dictionary<string, string>();
            if (element == null)
                return data;

            Schema schema = Schema.Lookup(new Guid(schemaGuidString));
            if (schema == null)
                return data;

            Entity schemaEntity = element.GetEntity(schema);
            if (!schemaEntity.IsValid())
                return data;

#if REVIT2021
            return schemaEntity.Get<IDictionary<string, string>>(_dataFieldName);
#else
            return schemaEntity.Get<IDictionary<string, string>>(_dataFieldName);
#endif
        }

        public static T ReadDataFromStringFieldStorage_<T>(string schemaName, string schemaGuidString, string dataStorageName, Document document, bool readOnly)
        {
            DataStorage dataStorage;
            if (!readOnly)
                dataStorage = GetOrCreateStringFieldStorage(schemaName, schemaGuidString, dataStorageName, typeof(T), document);
            else
                dataStorage = GetDataStorage(schemaGuidString, dataStorageName, document);
            if (dataStorage == null)
                return default(T);

            return ReadStringFieldFromElement<T>(schemaGuidString, dataStorage);
        }
        public static T ReadDataFromStringFieldElement_<T>(string schemaGuidString, Element element)
        {
            if (element == null)
                return default(T);

            return ReadStringFieldFromElement<T>(schemaGuidString, element);
        }
        public static T ReadMapFieldFromElement<T>(string schemaGuidString, Element element, ElementId key)
        {
            if (element == null)
                return default(T);

            Schema schema = Schema.Lookup(new Guid(schemaGuidString));
            if (schema == null)
                return default(T);

            Entity schemaEntity = element.GetEntity(schema);
            if (!schemaEntity.IsValid())
                return default(T);

            string data = null;

#if REVIT2021
            IDictionary<ElementId, string> dataField = schemaEntity.Get<IDictionary<ElementId, string>>(_dataFieldName);
#else
            IDictionary<ElementId, string> dataField = schemaEntity.Get<IDictionary<ElementId, string>>(_dataFieldName);
#endif
            if (dataField.ContainsKey(key))
                data = dataField[key];

            if (data == null)
                return default(T);

            XmlSerializer deserializer = new XmlSerializer(typeof(T));
            using (System.IO.StringReader reader = new System.IO.StringReader(data))
            {
                try
                {
                    return (T)deserializer.Deserialize(reader);
                }
                catch { }
            }
            return default(T);
        }
        public static T ReadDataMapFieldFromElement<T>(string schemaGuidString, ElementId key, Element element)
        {
            if (element == null)
                return default(T);

            Schema schema = Schema.Lookup(new Guid(schemaGuidString));
            if (schema == null)
                return default(T);

            Entity schemaEntity = element.GetEntity(schema);
            if (!schemaEntity.IsValid())
                return default(T);

            string data = null;

#if REVIT2021
            IDictionary<ElementId, string> dataField = schemaEntity.Get<IDictionary<ElementId, string>>(_dataFieldName);
#else
            IDictionary<ElementId, string> dataField = schemaEntity.Get<IDictionary<ElementId, string>>(_dataFieldName);
#endif
            if (dataField.ContainsKey(key))
                data = dataField[key];

            if (data == null)
                return default(T);

            XmlSerializer deserializer = new XmlSerializer(typeof(T));
            using (System.IO.StringReader reader = new System.IO.StringReader(data))
            {
                try
                {
                    return (T)deserializer.Deserialize(reader);
                }
                catch { }
            }
            return default(T);
        }
        public static T ReadDataMapFieldFromElement<T>(string schemaGuidString, string key, Element element)
        {
            if (element == null)
                return default(T);

            Schema schema = Schema.Lookup(new Guid(schemaGuidString));
            if (schema == null)
                return default(T);

            Entity schemaEntity = element.GetEntity(schema);
            if (!schemaEntity.IsValid())
                return default(T);

            string data = null;

#if REVIT2021
            IDictionary<string, string> dataField = schemaEntity.Get<IDictionary<string, string>>(_dataFieldName);
#else
            IDictionary<string, string> dataField = schemaEntity.Get<IDictionary<string, string>>(_dataFieldName);
#endif
            if (dataField.ContainsKey(key))
                data = dataField[key];

            if (data == null)
                return default(T);

            XmlSerializer deserializer = new XmlSerializer(typeof(T));
            using (System.IO.StringReader reader = new System.IO.StringReader(data))
            {
                try
                {
                    return (T)deserializer.Deserialize(reader);
                }
                catch { }
            }
            return default(T);
        }
        public static IDictionary<string, string> ReadDataDictionary_(string schemaGuidString, Element element)
        {
            IDictionary<string, string> data = new Dictionary<string, string>();
            if (element == null)
                return data;

            Schema schema = Schema.Lookup(new Guid(schemaGuidString));
            if (schema == null)
                return data;
  
            Entity schemaEntity = element.GetEntity(schema);
            if (!schemaEntity.IsValid())
                return data;
 
            IDictionary<string, string> dataField = schemaEntity.Get<IDictionary<string, string>>(_dataFieldName);
            if (dataField == null)
                return data;
            
            return dataField;
        }

        public static T ReadStringFieldFromElement<T>(string schemaGuidString, Element element)
        {
            if (element == null)
                return default(T);

            Schema schema = Schema.Lookup(new Guid(schemaGuidString));
            if (schema == null)
                return default(T);

            Entity schemaEntity = element.GetEntity(schema);
            if (!schemaEntity.IsValid())
                return default(T);

            string data = schemaEntity.Get<string>(_dataFieldName);

            if (data == null)
                return default(T);

            XmlSerializer deserializer = new XmlSerializer(typeof(T));

            using (System.IO.StringReader reader = new System.IO.StringReader(data))
            {
                try
                {
                    return (T)deserializer.Deserialize(reader);
                }
                catch
                { throw; }
            }
        }


        public static IDictionary<ElementId, string> GetDataMapFieldFromElement(Document document, string dataStorageName, string schemaGuidString)
        {
            DataStorage dataStorage = GetDataStorage(schemaGuidString, dataStorageName, document);
            if (dataStorage == null)
                return new SortedDictionary<ElementId, string>();

            Schema schema = Schema.Lookup(new Guid(schemaGuidString));
            if (schema == null)
                return new SortedDictionary<ElementId, string>();

            Entity schemaEntity = dataStorage.GetEntity(schema);
            if (!schemaEntity.IsValid())
                return new SortedDictionary<ElementId, string>();

#if REVIT2021
            return schemaEntity.Get<IDictionary<ElementId, string>>(_dataFieldName);
#else
            return schemaEntity.Get<IDictionary<ElementId, string>>(_dataFieldName);
#endif
        }


        public static bool RenameDataMapFieldKey(Document document, string schemaGuidString, string dataStorageName, string keyOld, string keyNew)
        {
            DataStorage dataStorage = GetDataStorage(schemaGuidString, dataStorageName, document);
            if (dataStorage == null)
                return false;

            Schema schema = Schema.Lookup(new Guid(schemaGuidString));
            if (schema == null)
                return false;

            Entity schemaEntity = dataStorage.GetEntity(schema);
            if (!schemaEntity.IsValid())
                return false;

            IDictionary<string, string> fields = schemaEntity.Get<IDictionary<string, string>>(_dataFieldName);
            string value = string.Empty;

            if (fields.ContainsKey(keyOld))
            {
                value = fields[keyOld];
                fields.Remove(keyOld);
            }
            else
            {
                return false;
            }

            if (!fields.ContainsKey(keyNew))
            {
                fields.Add(keyNew, value);
            }
            else
            {
                return false;
            }

            using (SubTransaction t = new SubTransaction(document))
            {
                t.Start();

#if REVIT2021
                schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, fields);
#else
                schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, fields);
#endif
                dataStorage.SetEntity(schemaEntity);

                t.Commit();
            }
            return true;
        }

        public static bool DeleteDataMapFieldKey(Document document, string schemaGuidString, string dataStorageName, string key)
        {
            DataStorage dataStorage = GetDataStorage(schemaGuidString, dataStorageName, document);
            if (dataStorage == null)
                return false;

            Schema schema = Schema.Lookup(new Guid(schemaGuidString));
            if (schema == null)
                return false;

            Entity schemaEntity = dataStorage.GetEntity(schema);
            if (!schemaEntity.IsValid())
                return false;

            IDictionary<string, string> fields = schemaEntity.Get<IDictionary<string, string>>(_dataFieldName);

            if (fields.ContainsKey(key))
            {
                if (!fields.Remove(key))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }

            using (SubTransaction t = new SubTransaction(document))
            {
                t.Start();

#if REVIT2021
                schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, fields);
#else
                schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, fields);
#endif
                dataStorage.SetEntity(schemaEntity);

                t.Commit();
            }

            return true;
        }

        #endregion



        #region write datastorage func

        public static bool WriteDataMapFieldToElement(string schemaName, string schemaGuidString, ElementId key, object data, Element element)
        {
            bool result = false;
            if (element == null)
                return false;

            using SubTransaction t = new SubTransaction(element.Document);
            t.Start();
            try
            {
                Entity schemaEntity = null;
                if (GetOrCreateMapFieldSchemaEntity(ref schemaEntity, schemaName, key, schemaGuidString, element, data.GetType()))
                {
                    SetDataMapFieldOnSchemaEntity(element, key, schemaEntity, data);
                    result = true;
                }
                t.Commit();
            }
            catch
            {
                t.RollBack();
                throw;
            }

            return result;
        }

        public static bool WriteDataMapFieldToElement(string schemaName, string schemaGuidString, string key, object data, Element element)
        {
            bool result = false;
            if (element == null)
                return false;

            using (SubTransaction t = new SubTransaction(element.Document))
            {
                t.Start();
                try
                {
                    Entity schemaEntity = null;
                    if (GetOrCreateMapFieldSchemaEntity(ref schemaEntity, schemaName, key, schemaGuidString, element, data.GetType()))
                    {
                        SetDataMapFieldOnSchemaEntity(element, key, schemaEntity, data);
                        result = true;
                    }
                    t.Commit();
                }
                catch
                {
                    t.RollBack();
                    throw;
                }
            }

            return result;
        }

        public static bool WriteDataMapFieldToElement(string schemaName, string schemaGuidString, IDictionary<string, string> data, Element element)
        {
            bool result = false;
            if (element == null)
                return false;

            using SubTransaction t = new SubTransaction(element.Document);
            t.Start();
            try
            {
                Entity schemaEntity = null;

                if (GetOrCreateMapFieldSchemaEntity(ref schemaEntity, schemaName, schemaGuidString, element))
                {
#if REVIT2021
                    schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, data);
#else
                    schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, data);
#endif
                    element.SetEntity(schemaEntity);
                    result = true;
                }

                t.Commit();
            }
            catch
            {
                t.RollBack();
                throw;
            }

            return result;
        }


        public static bool WriteStringFieldToElement(string schemaName, string schemaGuidString, object data, Element element)
        {
            bool result = false;
            if (element == null)
                return false;

            using (SubTransaction t = new SubTransaction(element.Document))
            {
                t.Start();
                try
                {
                    Entity schemaEntity = null;
                    if (GetOrCreateStringFieldSchemaEntity(ref schemaEntity, schemaName, schemaGuidString, element, data.GetType()))
                    {
                        SetStringFieldOnSchemaEntity(element, schemaEntity, data);
                        result = true;
                    }
                    t.Commit();
                }
                catch
                {
                    t.RollBack();
                    throw;
                }
            }

            return result;
        }
        #endregion



        #region delete

        public static bool DeleteDataFromElement(Element element, string strGuidSchema)
        {
            bool result = false;
            if (element == null)
                return false;

            Schema schema = Schema.Lookup(new Guid(strGuidSchema));
            if (schema != null)
                result = element.DeleteEntity(schema);

            return result;
        }
        #endregion



        #region private map funcs

        public static DataStorage GetDataStorage(string schemaGuid, string dataStorageName, Document document)
        {
            Element resultElement = null;
            Schema schema = Schema.Lookup(new Guid(schemaGuid));
            if (schema != null)
            {
                Entity schemaEntity = null;

                ElementClassFilter fctr = new ElementClassFilter(typeof(DataStorage));
                FilteredElementIterator iter = new FilteredElementCollector(document).WherePasses(fctr).GetElementIterator();

                while (iter.MoveNext())
                {
                    DataStorage current = (DataStorage)iter.Current;
                    schemaEntity = current.GetEntity(schema);

                    if (schemaEntity == null)
                        continue;

                    if (!schemaEntity.IsValid())
                        continue;

                    else if (current.Name == dataStorageName)
                    {
                        resultElement = current;
                        break;
                    }
                }
            }

            if (resultElement != null)
                return resultElement as DataStorage;

            return null;
        }

        static Schema CreateMapFieldSchema(string schemaName, string schemaGuidString, ElementId key, Element element, Type defaultDataType)
        {
            Schema result = null;
            using (SubTransaction trans = new SubTransaction(element.Document))
            {
                trans.Start();
                try
                {
                    SchemaBuilder builder = new SchemaBuilder(new Guid(schemaGuidString));

                    builder.SetReadAccessLevel(AccessLevel.Vendor);
                    builder.SetWriteAccessLevel(AccessLevel.Vendor);
                    builder.AddMapField(_dataFieldName, typeof(ElementId), typeof(string)).SetDocumentation("Generic data field");

                    builder.SetSchemaName(schemaName);

                    result = Schema.Lookup(new Guid(schemaGuidString)) ?? builder.Finish();

                    Entity schemaEntity = new Entity(result);
                    object data = Activator.CreateInstance(defaultDataType);

                    SetDataMapFieldOnSchemaEntity(element, key, schemaEntity, data);
                }

                catch
                {
                    trans.RollBack();
                    throw;
                }
                trans.Commit();
            }
            return result;
        }

        static Schema CreateMapFieldSchema(string schemaName, string schemaGuidString, string key, Element element, Type defaultDataType)
        {
            Schema result = null;
            using (SubTransaction trans = new SubTransaction(element.Document))
            {
                trans.Start();
                try
                {
                    SchemaBuilder builder = new SchemaBuilder(new Guid(schemaGuidString));

                    builder.SetReadAccessLevel(AccessLevel.Vendor);
                    builder.SetWriteAccessLevel(AccessLevel.Vendor);
                    builder.AddMapField(_dataFieldName, typeof(string), typeof(string)).SetDocumentation("Generic data field");

                    builder.SetSchemaName(schemaName);

                    result = Schema.Lookup(new Guid(schemaGuidString)) ?? builder.Finish();

                    Entity schemaEntity = new Entity(result);
                    object data = Activator.CreateInstance(defaultDataType);

                    SetDataMapFieldOnSchemaEntity(element, key, schemaEntity, data);
                }

                catch
                {
                    trans.RollBack();
                    throw;
                }
                trans.Commit();
            }
            return result;
        }

        static Schema CreateMapFieldSchema(string schemaName, string schemaGuidString, Element element)
        {
            Schema result = null;
            using (SubTransaction trans = new SubTransaction(element.Document))
            {
                trans.Start();
                try
                {
                    SchemaBuilder builder = new SchemaBuilder(new Guid(schemaGuidString));

                    builder.SetReadAccessLevel(AccessLevel.Vendor);
                    builder.SetWriteAccessLevel(AccessLevel.Vendor);
                    builder.AddMapField(_dataFieldName, typeof(string), typeof(string)).SetDocumentation("Generic data field");

                    builder.SetSchemaName(schemaName);

                    result = Schema.Lookup(new Guid(schemaGuidString)) ?? builder.Finish();

                    Entity schemaEntity = new Entity(result);
#if REVIT2021
                    schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, new Dictionary<string, string>());
#else
                    schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, new Dictionary<string, string>());
#endif
                    element.SetEntity(schemaEntity);
                }

                catch
                {
                    trans.RollBack();
                    throw;
                }
                trans.Commit();
            }
            return result;
        }

        static Schema CreateStringFieldSchema(string schemaName, string schemaGuidString, Element element, Type defaultDataType)
        {
            Schema result = null;
            using (SubTransaction trans = new SubTransaction(element.Document))
            {
                trans.Start();
                try
                {
                    SchemaBuilder builder = new SchemaBuilder(new Guid(schemaGuidString));

                    builder.SetReadAccessLevel(AccessLevel.Vendor);
                    builder.SetWriteAccessLevel(AccessLevel.Vendor);
                    builder.AddSimpleField(_dataFieldName, typeof(string)).SetDocumentation("Generic data field");

                    builder.SetSchemaName(schemaName);

                    result = Schema.Lookup(new Guid(schemaGuidString)) ?? builder.Finish();

                    Entity schemaEntity = new Entity(result);
                    var data = Activator.CreateInstance(defaultDataType);
#if REVIT2021
                    SetStringFieldOnSchemaEntity(element, schemaEntity, data);
#else
                    SetStringFieldOnSchemaEntity(element, schemaEntity, data);
#endif
                }

                catch
                {
                    trans.RollBack();
                    throw;
                }
                trans.Commit();
            }
            return result;
        }

        static void SetDataMapFieldOnSchemaEntity(Element element, ElementId key, Entity schemaEntity, object data)
        {
            XmlSerializer serializer = new XmlSerializer(data.GetType());

            using (System.IO.StringWriter writer = new System.IO.StringWriter())
            {
                serializer.Serialize(writer, data);

#if REVIT2021
                IDictionary<ElementId, string> dataField = schemaEntity.Get<IDictionary<ElementId, string>>(_dataFieldName);
#else
                IDictionary<ElementId, string> dataField = schemaEntity.Get<IDictionary<ElementId, string>>(_dataFieldName);
#endif
                if (dataField.ContainsKey(key))
                    dataField[key] = writer.ToString();
                else
                    dataField.Add(key, writer.ToString());
#if REVIT2021
                schemaEntity.Set<IDictionary<ElementId, string>>(_dataFieldName, dataField);
#else
                schemaEntity.Set<IDictionary<ElementId, string>>(_dataFieldName, dataField);
#endif
                element.SetEntity(schemaEntity);
            }
        }

        static void SetDataMapFieldOnSchemaEntity(Element element, string key, Entity schemaEntity, object data)
        {
            XmlSerializer serializer = new XmlSerializer(data.GetType());

            using (System.IO.StringWriter writer = new System.IO.StringWriter())
            {
                serializer.Serialize(writer, data);

#if REVIT2021
                IDictionary<string, string> dataField = schemaEntity.Get<IDictionary<string, string>>(_dataFieldName);
#else
                IDictionary<string, string> dataField = schemaEntity.Get<IDictionary<string, string>>(_dataFieldName);
#endif
                if (dataField.ContainsKey(key))
                    dataField[key] = writer.ToString();
                else
                    dataField.Add(key, writer.ToString());
#if REVIT2021
                schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, dataField);
#else
                schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, dataField);
#endif
                element.SetEntity(schemaEntity);
            }
        }

        static void SetDataMapFieldOnSchemaEntity(Element element, Entity schemaEntity, IDictionary<string, string> data)
        {
#if REVIT2021
            schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, data);
#else
            schemaEntity.Set<IDictionary<string, string>>(_dataFieldName, data);
#endif
            element.SetEntity(schemaEntity);
        }

        static void SetStringFieldOnSchemaEntity(Element element, Entity schemaEntity, object data)
        {
            XmlSerializer serializer = new XmlSerializer(data.GetType());

            using (System.IO.StringWriter writer = new System.IO.StringWriter())
            {
                serializer.Serialize(writer, data);

#if REVIT2021
                schemaEntity.Set<string>(_dataFieldName, writer.ToString());
#else
                schemaEntity.Set<string>(_dataFieldName, writer.ToString());
#endif
                element.SetEntity(schemaEntity);
            }
        }

        static bool GetOrCreateMapFieldSchemaEntity(ref Entity schemaEntity, string schemaName, ElementId key, string schemaGuidString, Element element, Type defaultDataType)
        {
            try
            {
                Schema schema = Schema.Lookup(new Guid(schemaGuidString));
                if (schema == null)
                    schema = CreateMapFieldSchema(schemaName, schemaGuidString, key, element, defaultDataType);

                if (schema == null)
                    return false;

                schemaEntity = element.GetEntity(schema);
                if (!schemaEntity.IsValid())
                {
                    DeleteDataFromElement(element, schemaGuidString);
                    schemaEntity = new Entity(schema);
                }
            }
            catch
            {
                throw;
            }
            return true;
        }

        static bool GetOrCreateMapFieldSchemaEntity(ref Entity schemaEntity, string schemaName, string key, string schemaGuidString, Element element, Type defaultDataType)
        {
            try
            {
                Schema schema = Schema.Lookup(new Guid(schemaGuidString));
                if (schema == null)
                    schema = CreateMapFieldSchema(schemaName, schemaGuidString, key, element, defaultDataType);

                if (schema == null)
                    return false;

                schemaEntity = element.GetEntity(schema);
                if (!schemaEntity.IsValid())
                {
                    DeleteDataFromElement(element, schemaGuidString);
                    schemaEntity = new Entity(schema);
                }
            }
            catch
            {
                throw;
            }
            return true;
        }

        static bool GetOrCreateMapFieldSchemaEntity(ref Entity schemaEntity, string schemaName, string schemaGuidString, Element element)
        {
            try
            {
                Schema schema = Schema.Lookup(new Guid(schemaGuidString));
                if (schema == null)
                    schema = CreateMapFieldSchema(schemaName, schemaGuidString, element);

                if (schema == null)
                    return false;

                schemaEntity = element.GetEntity(schema);
                if (!schemaEntity.IsValid())
                {
                    DeleteDataFromElement(element, schemaGuidString);
                    schemaEntity = new Entity(schema);
                }
            }
            catch
            {
                throw;
            }
            return true;
        }

        static bool GetOrCreateStringFieldSchemaEntity(ref Entity schemaEntity, string schemaName, string schemaGuidString, Element element, Type defaultDataType)
        {
            try
            {
                Schema schema = Schema.Lookup(new Guid(schemaGuidString));
                if (schema == null)
                    schema = CreateStringFieldSchema(schemaName, schemaGuidString, element, defaultDataType);

                if (schema == null)
                    return false;

                schemaEntity = element.GetEntity(schema);
                if (!schemaEntity.IsValid())
                {
                    DeleteDataFromElement(element, schemaGuidString);
                    schemaEntity = new Entity(schema);
                }
            }
            catch
            {
                throw;
            }
            return true;
        }

        static bool GetMapFieldSchemaEntity(ref Entity schemaEntity, string schemaGuidString, Element element)
        {

            try
            {
                Schema schema = Schema.Lookup(new Guid(schemaGuidString));
                if (schema == null)
                    return false;

                schemaEntity = element.GetEntity(schema);
                if (!schemaEntity.IsValid())
                {
                    DeleteDataFromElement(element, schemaGuidString);
                    schemaEntity = new Entity(schema);
                }
            }
            catch
            {
                throw;
            }
            return true;
        }


        #endregion
    }
}
