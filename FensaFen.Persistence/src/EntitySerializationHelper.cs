/*
 * Builds an XML Schema for the entity types of an assembly and writes entity instances as XML that
 * follows it. It also flattens a list of entities into a DataSet with one table per entity type.
 * Both paths walk public instance properties through GetPropertyInfo and keep only those passing
 * IncludeProperty. Properties with RelationPropertyAttribute are treated as links to other
 * entities and are kept only when the target type passes IncludeType; for instance data, they are
 * followed only when the relation is in the PersistenceManager's PublishRelationList. Generated
 * schemas are cached per assembly in a static dictionary shared by all callers, and relation data
 * recurses back into WriteXml or CreateDataRow for each related entity.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using System.Data;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using FensaFen.Util;

namespace FensaFen.Persistence {
  public static class EntitySerializationHelper {

    /// <summary>
    /// Target namespace used by every generated schema type and every element WriteXml emits, bound
    /// to the "tns" prefix.
    /// </summary>
    private static string ThisNamespace = "http://vendor.example/PersistenceWebService/Types/";
    /// <summary>
    /// Generated schemas keyed by assembly full name, so each assembly's schema is built once and
    /// then reused for any type in it.
    /// </summary>
    private static Dictionary<string, XmlSchema> msSchemaMap = new Dictionary<string, XmlSchema>();

    #region XML serialization/deserialization code

    /// <summary>
    /// Returns pType's qualified name in the entity namespace and adds its whole assembly's schema
    /// to pSchemaSet. On a cache hit the stored schema is added as is. Otherwise it generates one
    /// complex type per concrete Entity subclass that passes IncludeType, then an ArrayOf wrapper
    /// for each, and caches the result.
    /// </summary>
    internal static XmlQualifiedName GetSchema(XmlSchemaSet pSchemaSet, Type pType) {
      // With a handler attached, XmlSchemaSet reports schema errors and warnings through it
      // instead of throwing them.
      pSchemaSet.ValidationEventHandler += new ValidationEventHandler(SchemaSetValidationEventHandler);

      // Built from the simple type name only, matching the complex type name GetSchemaForType
      // assigns.
      var name = new XmlQualifiedName(pType.Name, EntitySerializationHelper.ThisNamespace);

      XmlSchema schema;
      // Every type in one assembly shares one schema; for example, asking for Customer after Order
      // from the same assembly takes this branch.
      if (msSchemaMap.TryGetValue(pType.Assembly.FullName, out schema)) {
        pSchemaSet.XmlResolver = new XmlUrlResolver();
        pSchemaSet.Add(schema);
        return name;
      }

      schema = new XmlSchema();
      // The tns prefix lets generated type references resolve, and Qualified element form puts
      // local elements in the namespace, as WriteXml writes them.
      schema.TargetNamespace = EntitySerializationHelper.ThisNamespace;
      schema.Namespaces.Add("tns", EntitySerializationHelper.ThisNamespace);
      schema.ElementFormDefault = XmlSchemaForm.Qualified;

      // Generate schema for types that meet inclusion rules.
      var typesImplementingEntity = new List<Type>();
      // Abstract types and types without XmlSchemaProviderAttribute are skipped; the kept types
      // feed the array loop below.
      foreach (Type type in Util.ReflectionFns.GetTypesImplementing(typeof(Entity), pType.Assembly)) {
        if (type.IsAbstract || !IncludeType(type)) continue;
        typesImplementingEntity.Add(type);
        EntitySerializationHelper.GetSchemaForType(schema, type);
      }

      // Create arrays used by result sets.
      foreach (var type in typesImplementingEntity) {
        // For an included type Order, this adds ArrayOfOrder, a sequence of zero or more nillable
        // Order elements; GetRelatedTypeName points list relation properties at these names.
        XmlSchemaComplexType ct = new XmlSchemaComplexType();
        ct.Name = "ArrayOf" + type.Name;
        schema.Items.Add(ct);

        XmlSchemaSequence seq = new XmlSchemaSequence();
        ct.Particle = seq;

        var el = new XmlSchemaElement();
        el.Name = type.Name;
        el.MinOccursString = "0";
        el.MaxOccursString = "unbounded";
        el.IsNillable = true;
        el.SchemaTypeName = new XmlQualifiedName(type.Name, EntitySerializationHelper.ThisNamespace);
        seq.Items.Add(el);
      }

      pSchemaSet.XmlResolver = new XmlUrlResolver();
      pSchemaSet.Add(schema);
      // Cached only after the schema is complete and added, so later calls reuse the finished
      // object.
      msSchemaMap.Add(pType.Assembly.FullName, schema);
      return name;
    }

    private static void SchemaSetValidationEventHandler(object sender, ValidationEventArgs e) {
    }

    /// <summary>
    /// Appends a complex type named after pType, with one sequence element per included property,
    /// in GetProperties order. Relation properties reference another entity type or its ArrayOf
    /// wrapper and are nillable. Other properties map to an XSD built-in type, taken from
    /// DBDataTypeAttribute's DataType when present, else from the property type.
    /// </summary>
    private static void GetSchemaForType(XmlSchema pSchema, Type pType) {
      XmlSchemaComplexType ct = new XmlSchemaComplexType();
      ct.Name = pType.Name;
      pSchema.Items.Add(ct);

      XmlSchemaSequence seq = new XmlSchemaSequence();
      ct.Particle = seq;

      var rpType = typeof(RelationPropertyAttribute);
      var dtType = typeof(DBDataTypeAttribute);

      foreach (var pi in GetPropertyInfo(pType)) {
        if (!IncludeProperty(pi)) continue;

        var el = new XmlSchemaElement();
        el.Name = pi.Name;

        RelationPropertyAttribute rpa = ReflectionFns.GetAttribute(pi, rpType) as RelationPropertyAttribute;
        if (rpa != null) {
          var relatedType = GetRelatedType(pi);
          // Relations to types outside the schema are dropped, and WriteXml skips the same
          // properties, so schema and output agree.
          if (!IncludeType(relatedType)) continue;

          el.SchemaTypeName = GetRelatedTypeName(pi);
          el.IsNillable = true;
        } else {
          DBDataTypeAttribute dta = ReflectionFns.GetAttribute(pi, dtType) as DBDataTypeAttribute;
          // A Nullable<int> property without DBDataTypeAttribute matches none of
          // GetSimpleTypeName's cases and maps to string.
          el.SchemaTypeName = GetSimpleTypeName(dta != null ? dta.DataType : pi.PropertyType);
          // Generic value types such as Nullable<T> get nillable elements; WriteXml writes xsi:nil
          // for exactly this case when the value is null.
          if (pi.PropertyType.IsGenericType && pi.PropertyType.IsValueType) {
            el.IsNillable = true;
          }
        }
        
        seq.Items.Add(el);
      }
    }

    /// <summary>
    /// Element type of a relation property: T for a generic IList such as List&lt;T&gt;, the array
    /// element type for T[], otherwise the property type itself.
    /// </summary>
    private static Type GetRelatedType(PropertyInfo pi) {
      if (typeof(IList).IsAssignableFrom(pi.PropertyType)) {
        return pi.PropertyType.IsGenericType
          ? pi.PropertyType.GetGenericArguments()[0] 
          : pi.PropertyType.GetElementType();
      }
      return pi.PropertyType;
    }

    /// <summary>
    /// Uses the same type analysis as GetRelatedType but names the wrapper: a List&lt;Order&gt;
    /// property gives ArrayOfOrder and an Order property gives Order, both in the entity namespace.
    /// </summary>
    private static XmlQualifiedName GetRelatedTypeName(PropertyInfo pi) {
      string name;
      if (typeof(IList).IsAssignableFrom(pi.PropertyType)) {
        var relatedType = pi.PropertyType.IsGenericType
          ? pi.PropertyType.GetGenericArguments()[0]
          : pi.PropertyType.GetElementType();
        name = "ArrayOf" + relatedType.Name;
      }else {
        name = pi.PropertyType.Name;
      }
      return new XmlQualifiedName(name, EntitySerializationHelper.ThisNamespace);
    }

    /// <summary>
    /// Maps a CLR type to an XSD built-in name. string, bool, decimal and double use their
    /// lower-cased CLR names (Boolean becomes boolean), which equal the XSD names. char and any
    /// type not listed fall back to string.
    /// </summary>
    private static XmlQualifiedName GetSimpleTypeName(Type pType) {
      const string XmlSchemaNamespace = "http://www.w3.org/2001/XMLSchema";
      var simpleTypeSet = new List<Type>(new Type[] {typeof(string), typeof(bool), typeof(decimal), typeof(double)});
      var name = simpleTypeSet.Contains(pType) ? pType.Name.ToLower()
        : pType == typeof (int) ? "int"
        : pType == typeof (DateTime) ? "dateTime"
        : pType == typeof (short) ? "short"
        : pType == typeof (long) ? "long"
        : pType == typeof (float) ? "float"
        : pType == typeof (char) ? "string"
        : pType == typeof(byte[]) ? "base64Binary"
        : pType == typeof(byte) ? "unsignedByte"
        : "string";
      return new XmlQualifiedName(name, XmlSchemaNamespace);
    }

    internal static XmlSchema GetSchema(Entity pEntity) {
      return null;
    }

    internal static void ReadXml(XmlReader reader, Entity pEntity) {
      throw new Exception("ReadXml is not supported at this time.");
    }

    /// <summary>
    /// Fills an element the caller has already started with an xsi:type naming the entity's complex
    /// type, then either xsi:nil or one child element per included property. A relation whose link
    /// is not published gets an empty nil element whose xsi:type names the related type or its
    /// ArrayOf wrapper.
    /// </summary>
    internal static void WriteXml(XmlWriter pWriter, Entity pEntity) {
      var type = pEntity.GetType();
      var name = new XmlQualifiedName(type.Name, EntitySerializationHelper.ThisNamespace);
      string typeString = "tns:" + name.Name;
      // Declares tns on the current element so the "tns:" xsi:type values here and in nested
      // elements resolve.
      pWriter.WriteAttributeString("xmlns", "tns", null, EntitySerializationHelper.ThisNamespace);
      pWriter.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", typeString);

      // A null entity carries its type but stops after xsi:nil, with no child elements.
      if (pEntity.IsNullEntity) {
        pWriter.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
        return;
      }

      var rpType = typeof(RelationPropertyAttribute);

      foreach (var pi in GetPropertyInfo(type)) {
        if (!IncludeProperty(pi)) continue;
        RelationPropertyAttribute rpa = ReflectionFns.GetAttribute(pi, rpType) as RelationPropertyAttribute;

        if (rpa != null) {
          var relatedType = GetRelatedType(pi);
          if (!IncludeType(relatedType)) continue;

          pWriter.WriteStartElement(pi.Name, EntitySerializationHelper.ThisNamespace);
          EntityRelationLink link = EntityRelationLink.From(rpa.RelationName, rpa.QueryDirection);
          // The entity's own PersistenceManager decides which relations are expanded; unlisted
          // ones become nil placeholders instead of being followed.
          if (pEntity.PersistenceManager.PublishRelationList.Contains(link)) {
            WriteRelationEntity(pWriter, pEntity, pi);
          }else {
            pWriter.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
            pWriter.WriteAttributeString("type", "http://www.w3.org/2001/XMLSchema-instance", "tns:" + GetRelatedTypeName(pi).Name);
          }
        } else {
          pWriter.WriteStartElement(pi.Name, EntitySerializationHelper.ThisNamespace);
          object val = pi.GetValue(pEntity, null);
          // A null reference value yields an empty element; only generic value types get xsi:nil,
          // matching the nillable flag set in GetSchemaForType.
          if (val == null) {
            if (pi.PropertyType.IsGenericType && pi.PropertyType.IsValueType) {
              pWriter.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
            }
          }else if (val is IConvertible || pi.PropertyType == typeof(byte[])) {
            pWriter.WriteValue(val);
          }else {
            // Other types go through the TypeConverter of the type with any Nullable wrapper
            // removed, or through ToString when no string conversion exists.
            TypeConverter tc = System.ComponentModel.TypeDescriptor.GetConverter(Util.TypeFns.GetTypeUnderlyingNullableType(pi.PropertyType));
            if (tc.CanConvertTo(typeof(string))) {
              pWriter.WriteValue(tc.ConvertTo(val, typeof(string)));
            }else {
              pWriter.WriteValue(val.ToString());
            }
          }
        }
        // Closes the element opened in either branch; skipped properties continue before any
        // element is started.
        pWriter.WriteEndElement();
      }
    }

    /// <summary>
    /// A list relation becomes one child element per related entity, named after the related type
    /// and filled by that entity's WriteXml. A single related entity writes straight into the
    /// property element. A null list gets xsi:nil, while a null single entity or a non-Entity
    /// element type writes nothing.
    /// </summary>
    private static void WriteRelationEntity(XmlWriter pWriter, Entity pEntity, PropertyInfo pi) {
      if (typeof(IList).IsAssignableFrom(pi.PropertyType)) {
        var relatedType = pi.PropertyType.IsGenericType
          ? pi.PropertyType.GetGenericArguments()[0]
          : pi.PropertyType.GetElementType();
        if (!typeof(Entity).IsAssignableFrom(relatedType)) return;

        var list = pi.GetValue(pEntity, null) as IList;
        if (list == null) {
          pWriter.WriteAttributeString("nil", "http://www.w3.org/2001/XMLSchema-instance", "true");
          return;
        }
        string name = relatedType.Name;
        foreach (Entity relatedEntity in list) {
          pWriter.WriteStartElement(name, EntitySerializationHelper.ThisNamespace);
          relatedEntity.WriteXml(pWriter);
          pWriter.WriteEndElement();
        }
      }else if (typeof(Entity).IsAssignableFrom(pi.PropertyType)) {
        Entity relatedEntity = pi.GetValue(pEntity, null) as Entity;
        if (relatedEntity != null) relatedEntity.WriteXml(pWriter);
      }
    }


    /// <summary>
    /// FlattenHierarchy affects only static members, so this yields public instance properties,
    /// inherited ones included.
    /// </summary>
    private static PropertyInfo[] GetPropertyInfo(Type pType) {
      return pType.GetProperties(BindingFlags.FlattenHierarchy | BindingFlags.Instance | BindingFlags.Public);
    }

    /// <summary>
    /// Properties declared on DataRow itself are excluded; otherwise only properties with
    /// WebServiceVisibleAttribute are serialized.
    /// </summary>
    private static bool IncludeProperty(PropertyInfo pi) {
      if (pi.DeclaringType == typeof(DataRow)) return false;

      object attribute = Util.ReflectionFns.GetAttribute(pi, typeof(WebServiceVisibleAttribute));
      if (attribute != null) return true;

      return false;
    }

    /// <summary>
    /// A type takes part only if it carries XmlSchemaProviderAttribute.
    /// </summary>
    private static bool IncludeType(Type pType) {
      object attribute =
        ReflectionFns.GetAttribute<XmlSchemaProviderAttribute>(pType);

      if (attribute != null) return true;

      return false;
    }

    #endregion // XML serialization/deserialization
    
    #region DataSet serialization code

    [EditorBrowsable(EditorBrowsableState.Never)]
    public static DataSet BuildDataSetForSerialization<T>(IList<T> pList) where T: Entity {
      DataSet ds = new DataSet();
      foreach (T entity in pList) {
        CreateDataRow(ds, entity);
      }
      ds.AcceptChanges();
      return ds;
    }

    /// <summary>
    /// Entities of the same CLR type share a table looked up by type name; the first such entity's
    /// Table supplies the column metadata.
    /// </summary>
    private static void CreateDataRow(DataSet pDataSet, Entity pEntity) {
      Type type = pEntity.GetType();
      var tableName = type.Name;
      DataTable table;
      if (pDataSet.Tables.Contains(tableName)) {
        table = pDataSet.Tables[tableName];
      }
      else {
        table = CreateDataTable(pDataSet, type, (EntityTable)pEntity.Table);
      }

      AddDataRow(pDataSet, table, pEntity);
    }

    /// <summary>
    /// Adds one column per included non-relation property, in property order, which AddDataRow's
    /// positional ItemArray depends on. Metadata is copied from the entity table's column of that
    /// name when it exists; otherwise the column takes the property name and its type with any
    /// Nullable wrapper removed.
    /// </summary>
    private static DataTable CreateDataTable(DataSet pDataSet, Type pEntityType, EntityTable pEntityTable) {
      DataTable table = pDataSet.Tables.Add(pEntityType.Name);

      var rpType = typeof(RelationPropertyAttribute);
      foreach (var pi in GetPropertyInfo(pEntityType)) {
        if (!IncludeProperty(pi)) continue;
        RelationPropertyAttribute rpa = ReflectionFns.GetAttribute(pi, rpType) as RelationPropertyAttribute;
        if (rpa != null) continue;

        var dc = new DataColumn();
        var dcOrig = pEntityTable.Columns[pi.Name];
        if (dcOrig != null) {
          dc.ColumnName = dcOrig.ColumnName;
          dc.AllowDBNull = dcOrig.AllowDBNull;
          dc.DataType = dcOrig.DataType;
          dc.ReadOnly = dcOrig.ReadOnly;
          dc.MaxLength = dcOrig.MaxLength;
        }
        else {
          dc.ColumnName = pi.Name;
          dc.DataType = Util.TypeFns.GetTypeUnderlyingNullableType(pi.PropertyType);
        }
        table.Columns.Add(dc);
      }
      return table;
    }

    /// <summary>
    /// Collects values with the same filter and order as CreateDataTable, so their count and
    /// positions match the columns. Published relations add related rows first and register the
    /// DataRelation afterward; this row is added last.
    /// </summary>
    private static void AddDataRow(DataSet pDataSet, DataTable pTbl, Entity pEntity) {
      var type = pEntity.GetType();
      var rpType = typeof(RelationPropertyAttribute);
      PropertyInfo[] pia = GetPropertyInfo(type);
      DataRow row = pTbl.NewRow();
      var values = new List<object>();
      
      foreach (var pi in pia) {
        if (!IncludeProperty(pi)) continue;
        RelationPropertyAttribute rpa = ReflectionFns.GetAttribute(pi, rpType) as RelationPropertyAttribute;

        if (rpa != null) {
          EntityRelationLink link = EntityRelationLink.From(rpa.RelationName, rpa.QueryDirection);
          if (pEntity.PersistenceManager.PublishRelationList.Contains(link)) {
            CreateRelationData(pDataSet, pEntity, pi);
            AddDataRelation(pDataSet, link.EntityRelation);
          }
        } else {
          object val = pi.GetValue(pEntity, null);
          // Null becomes DBNull.Value so the column holds a database null.
          values.Add(val == null
            ? DBNull.Value
            : val);
        }
      }
      row.ItemArray = values.ToArray();
      pTbl.Rows.Add(row);
    }

    /// <summary>
    /// Turns each entity in a list relation, or the single related entity, into a row through
    /// CreateDataRow, which may recurse further. Null values and non-Entity element types add
    /// nothing.
    /// </summary>
    private static void CreateRelationData(DataSet pDataSet, Entity pEntity, PropertyInfo pi) {
      if (typeof(IList).IsAssignableFrom(pi.PropertyType)) {
        var relatedType = pi.PropertyType.IsGenericType
          ? pi.PropertyType.GetGenericArguments()[0]
          : pi.PropertyType.GetElementType();
        if (!typeof(Entity).IsAssignableFrom(relatedType)) return;

        var list = pi.GetValue(pEntity, null) as IList;
        if (list == null) return;
        foreach (Entity relatedEntity in list) {
          CreateDataRow(pDataSet, relatedEntity);
        }
      }else if (typeof(Entity).IsAssignableFrom(pi.PropertyType)) {
        Entity relatedEntity = pi.GetValue(pEntity, null) as Entity;
        if (relatedEntity != null) CreateDataRow(pDataSet, relatedEntity);
      }
    }

    /// <summary>
    /// Adds the named relation once per DataSet, pairing parent and child columns by index. Passing
    /// false for createConstraints adds no key constraints. If building it fails, for example
    /// because one table is absent, the DataSet is left without the relation.
    /// </summary>
    private static void AddDataRelation(DataSet pDataSet, EntityRelation pRelation) {
      DataRelation dr = pDataSet.Relations[pRelation.RelationName];
      if (dr != null) return; // it already exists
      try {
        var parentTable = pDataSet.Tables[pRelation.ParentType.Name];
        var childTable = pDataSet.Tables[pRelation.ChildType.Name];
        var parentCols = new DataColumn[pRelation.ParentColumns.Length];
        var childCols = new DataColumn[pRelation.ParentColumns.Length];
        for (int i = 0; i < parentCols.Length; i++) {
          parentCols[i] = parentTable.Columns[pRelation.ParentColumns[i].ColumnName];
          childCols[i] = childTable.Columns[pRelation.ChildColumns[i].ColumnName];
        }
        dr = new DataRelation(pRelation.RelationName, parentCols, childCols, false);
        pDataSet.Relations.Add(dr);
      }catch {
      }
    }

    #endregion // DataSet serialization code

    /// <summary>
    /// Exposes the list that decides which relations are serialized.
    /// </summary>
    public static List<EntityRelationLink> PublishRelationList(PersistenceManager pm) {
      return pm.PublishRelationList;
    }

  } // End class
} // End namespace
