/*
 * Builds ORM metadata from a web service description rather than from a database. It fetches the
 * WSDL with a DiscoveryClientProtocol on a background worker and generates proxy code into a
 * CodeDOM unit, using a WCF or an ASMX generator depending on the data source's proxy type. It
 * then indexes the generated types and turns each web method's response type into DataTables
 * inside one shared DataSet, where hidden Guid keys and relations stand in for object nesting.
 * Those tables and relations answer the SchemaProvider questions about foreign keys, child tables,
 * parameters and SOAP headers. All state is built lazily in a chain: ServiceDescription, then
 * ProxyGenerator, then CodeUnit, then the type table; setting Wsdl discards that chain. Static
 * fields pass the last GetServices discovery result to the next provider whose WSDL URL matches.
 */
namespace FensaFen.DevTools.Orm {
  using System;
  using System.CodeDom;
  using System.Collections;
  using System.Collections.Generic;
  using System.Data;
  using System.IO;
  using System.Web.Services.Description;
  using System.Web.Services.Discovery;
  using System.Xml;
  using System.Xml.Schema;
  using FensaFen.Persistence.WS;
  using FensaFen.Util;

  /// <summary>
  /// SchemaProvider used to Create an Orm MetaDataSource from a Web service.
  /// </summary>
  public class WsSchemaProvider : SchemaProvider {
    #region [ Private Fields ]

    /// <summary>
    /// Data source whose ProxyType chooses WCF or ASMX and whose Root supplies the language and
    /// file name for proxy generation; only the two-argument constructor sets it, and UseWcf reads
    /// it on every call.
    /// </summary>
    private MetaDataSource mMetaDataSource;
    private Uri mWsdlLocation;

    // cache classes so we don't have to call the service description over and over again
    private ServiceDescription mServiceDescription;
    /// <summary>
    /// Discovery client that holds every resolved document; BasicWsProxyGenerator is built from it,
    /// and the WsdlUri setter disposes it.
    /// </summary>
    private DiscoveryClientProtocol mDiscoveryClientProtocol;
    /// <summary>
    /// Single DataSet shared by every method: each generated class, enum or System-typed response
    /// becomes a table, and each nested class becomes a parent-child relation.
    /// </summary>
    private DataSet mDataSet = new DataSet();
    /// <summary>
    /// CodeDOM output of the proxy generator, created on first access to CodeUnit.
    /// </summary>
    private CodeCompileUnit mCodeUnit;
    /// <summary>
    /// Maps each generated type name to its CodeTypeDeclaration; LoadTypeTable fills it, and
    /// BuildDataTables, GetParameters and SetSoapHeader read it.
    /// </summary>
    private Hashtable mTypeTable = new Hashtable();

    // cache classes so we don't have to call the service description over and over again
    private Dictionary<string, CodeMemberMethod> mMethodTable = new Dictionary<string, CodeMemberMethod>();
    /// <summary>
    /// Generated classes that derive from ClientBase or SoapHttpClientProtocol; GetProxyName and
    /// GetMethodInfo search only these, and GetMethodInfo caches its hits in mMethodTable.
    /// </summary>
    List<CodeTypeDeclaration> mProxyClasses = new List<CodeTypeDeclaration>();

    /// <summary>
    /// Created on first use of ProxyGenerator and dropped when the WSDL address changes.
    /// </summary>
    private IWsProxyGenerator mProxyGenerator;

    #endregion


    #region [ Public Static ]

    /// <summary>
    /// Returns one ServiceInfo for each Service element of each ServiceDescription that discovery
    /// found, paired with that document's RetrievalUrl. The protocol and the last description seen
    /// are kept in static fields, so a provider later built for that RetrievalUrl reuses them
    /// instead of discovering again. When several descriptions are found, only the last one is
    /// kept.
    /// </summary>
    public static IList<WsSchemaProvider.ServiceInfo> GetServices(string pUrl) {
      var webServiceDiscoveryUri = new Uri(pUrl);
      var list = new List<ServiceInfo>();
      object result;
      // Start runs DiscoveryAsync with the URI string; a false return or a null result yields an
      // empty list.
      if (!BackgroundWorkerForm.Start("Finding services", DiscoveryAsync, webServiceDiscoveryUri.ToString(), out result)
        || result == null) {
        return list;
      }
      msLastDiscoveryClientProtocol = result as DiscoveryClientProtocol;
      foreach (DictionaryEntry entry in msLastDiscoveryClientProtocol.Documents) {
        if (entry.Value is ServiceDescription) {
          var sd = (entry.Value as ServiceDescription);
          msLastServiceDescription = sd;
          foreach (Service service in (entry.Value as ServiceDescription).Services) {
            list.Add(new ServiceInfo(service.Name, sd.RetrievalUrl));
          }
        }
      }
      return list;
    }

    /// <summary>
    /// Handoff from GetServices to the ServiceDescription getter, which clears both fields on its
    /// first load, so each result is consumed at most once.
    /// </summary>
    private static ServiceDescription msLastServiceDescription;
    private static DiscoveryClientProtocol msLastDiscoveryClientProtocol;
    #endregion


    public WsSchemaProvider() {

    }

    /// <summary>
    /// Setting Wsdl first goes through WsdlUri and resets every cache; the data source is stored
    /// afterwards.
    /// </summary>
    public WsSchemaProvider(String pWsdlLocation, MetaDataSource pMetaDataSource)
      : this() {
      this.Wsdl = pWsdlLocation;
      this.mMetaDataSource = pMetaDataSource;
    }


    /// <summary>
    /// True when the data source asks for a WCF service reference. It picks the proxy generator,
    /// decides whether Service names hold port types or the service name, and turns off SOAP header
    /// lookup.
    /// </summary>
    public Boolean UseWcf {
      get { return mMetaDataSource.ProxyType == ServiceProxyType.WcfServiceReference; }
    }


    #region [ Public Properties ]

    /// <summary>
    /// The setter goes through WsdlUri, which drops every artifact derived from the previous
    /// address.
    /// </summary>
    public String Wsdl {
      get { return this.WsdlUri.ToString(); }
      set { WsdlUri = new Uri(value); }
    }


    /// <summary>
    /// Name of the first service in the description, or an empty string when the description cannot
    /// be retrieved; the first read may trigger network discovery.
    /// </summary>
    public String ServiceName {
      get {
        var serviceDescription = this.ServiceDescription;
        if (serviceDescription != null) {
          return serviceDescription.Services[0].Name;
        }
        return String.Empty;
      }
    }


    /// <summary>
    /// Looks the service up by name and returns the first address found among its ports.
    /// </summary>
    public String ServiceUrl {
      get {
        var serviceName = this.ServiceName;
        if (serviceName.Length > 0) {
          return GetServiceAddress(this.ServiceDescription.Services[serviceName]);
        }
        return String.Empty;
      }
    }

    #endregion

    #region [ SchemaProvider ]

    /// <summary>
    /// The connection counts as working when the description loads and yields a service name, so
    /// the first call may run discovery.
    /// </summary>
    public override Boolean CheckConnection() {
      return (this.ServiceName.Length > 0);
    }


    /// <summary>
    /// Entities without a web method, or holding a base placeholder from GetBaseMetaWebMethods, are
    /// rejected; the adapter is always null because no database is involved.
    /// </summary>
    public override DataTable GetDataTable(MetaEntity pMetaEntity, out IDataAdapter pAdapter) {
      var metaWebMethod = pMetaEntity.MetaWebMethod;
      pAdapter = null;
      if (metaWebMethod == null || metaWebMethod.IsBase) {
        throw new FensaFenException("Web method not found");
      }
      return GetDataTable(metaWebMethod);
    }

    /// <summary>
    /// Rebuilds the parameter list from the generated proxy method's signature, reusing existing
    /// MetaParameter objects by position.
    /// </summary>
    public override void UpdateParameters(MetaEntity pMetaEntity, IDataAdapter pAdapter) {
      pMetaEntity.MetaParameters = GetParameters(pMetaEntity.MetaWebMethod);
    }

    /// <summary>
    /// Get the list of primary key columns for the specified schema and table
    /// </summary>
    protected override IList<String> GetPrimaryKeyColumns(String pSchemaName, String pTableName) {
      // The only keys are the hidden Guid columns that CreateDataTable adds, and they are not
      // reported as primary keys.
      return null;
    }

    /// <summary>
    /// Get an IList&lt;FkSchema&gt; for the specified schema and table
    /// </summary>
    protected override IList<FkSchema> GetFkSchemas(String pSchemaName, String pTableName, EntityMap pEntityMap) {

      // Builds the tables for every web-method entity first, so that relations across all response
      // graphs exist before this table's relations are read.
      var list = new List<FkSchema>();
      foreach (var me in pEntityMap.GetEntities()) {
        if (me.MetaWebMethod != null) {
          GetDataTable(me.MetaWebMethod);
        }
      }

      // Parent relations yield keys where this table is the child, and child relations yield keys
      // where it is the parent; AddFkSchemas filters both by the entity map.
      AddFkSchemas(list, pSchemaName, mDataSet.Tables[pTableName].ParentRelations, pEntityMap);
      AddFkSchemas(list, pSchemaName, mDataSet.Tables[pTableName].ChildRelations, pEntityMap);

      return list;

    }

    /// <summary>
    /// Get the FkSchemas for the specified PkOwner, Pk and FkOwner, Fk tables.
    /// </summary>
    protected override IList<FkSchema> GetFkSchemas(String pPkSchemaName, String pPkTableName, String pFkSchemaName, String pFkTableName) {
      // Scans every relation already in the DataSet; unlike the other overload it builds no
      // tables, so only graphs loaded earlier contribute.
      var list = new List<FkSchema>();
      String fkName;
      String pkOwnerName;
      String fkOwnerName;
      String pkTableName;
      String fkTableName;
      FkSchema fkSchema = null;

      pkOwnerName = pPkSchemaName;
      fkOwnerName = pFkSchemaName;
      pkTableName = pPkTableName;
      fkTableName = pFkTableName;

      foreach (DataRelation dr in this.mDataSet.Relations) {
        if (dr.ParentTable.TableName == pkTableName && dr.ChildTable.TableName == fkTableName) {
          fkName = dr.RelationName;

          // A new FkSchema starts whenever the name or any owner or table differs from the
          // previous one. CreateForeignKey adds at most one relation per parent-child pair, so
          // each match yields its own FkSchema with one mapping.
          if (fkSchema == null || fkName != fkSchema.FkName || pkOwnerName != fkSchema.PkOwnerName || pkTableName != fkSchema.PkTableName || fkOwnerName != fkSchema.FkOwnerName || fkTableName != fkSchema.FkTableName) {
            fkSchema = new FkSchema(fkName, pkOwnerName, pkTableName, fkOwnerName, fkTableName);
            list.Add(fkSchema);
          }

          // Relations here always have one column pair: the parent's hidden "<Parent>_Id" key and
          // the same-named hidden column in the child.
          var pkColName = dr.ParentColumns[0].ColumnName;
          var fkColName = dr.ChildColumns[0].ColumnName;
          fkSchema.AddColumnMapping(pkColName, fkColName);
        }
      }
      return list;
    }

    #endregion


    /// <summary>
    /// Return a collection of base MetaWebMethod included in the service description.
    /// </summary>
    public FensaFen.Util.BindableList<MetaWebMethod> GetBaseMetaWebMethods() {
      // Reading ServiceDescription may run discovery; when it returns null, the list is empty.
      var descr = this.ServiceDescription;
      var list = new BindableList<MetaWebMethod>();
      if (descr == null) {
        return list;
      }
      // Under ASMX every operation gets the first service's name, while under WCF it gets its port
      // type name. Every entry is flagged IsBase, which GetDataTable refuses until a real method
      // replaces it.
      var serviceName = descr.Services[0].Name;
      foreach (PortType portType in descr.PortTypes) {
        foreach (Operation operation in portType.Operations) {
          var metaMethod = new MetaWebMethod();
          metaMethod.Service = UseWcf ? portType.Name : serviceName;
          metaMethod.WebMethodName = operation.Name;
          metaMethod.IsBase = true;
          list.Add(metaMethod);
        }
      }
      return list;
    }

    /// <summary>
    /// Return the name of the proxy class that implements the specified method
    /// </summary>
    public string GetProxyName(string pMethodName) {

      // With one proxy class, every name maps to it without a search. This reads mProxyClasses as
      // LoadTypeTable left it and does not trigger loading.
      if (mProxyClasses.Count == 1) {
        return mProxyClasses[0].Name;
      }
      foreach (CodeTypeDeclaration ctd in mProxyClasses) {
        foreach (CodeTypeMember ctm in ctd.Members) {
          if (ctm is CodeMemberMethod) {
            // Explicit interface implementations are skipped so that matching uses the plain
            // public method name; the first class containing the name wins, and no match gives an
            // empty string.
            if (((CodeMemberMethod)ctm).PrivateImplementationType == null) {
              if (ctm.Name == pMethodName) {
                return ctd.Name;
              }
            }
          }
        }
      }
      return string.Empty;
    }

    /// <summary>
    /// After the proxy type changes, this re-derives the proxy class, service or contract name and
    /// SOAP header for every entity sourced from a web method.
    /// </summary>
    public void ResetAfterProxyChange() {
      foreach (var me in this.mMetaDataSource.GetMetaEntities()) {
        if (me.SourceType == EntitySourceType.WebMethod) {
          var mwm = me.MetaWebMethod;
          mwm.ProxyName = this.GetProxyName(mwm.WebMethodName);
          mwm.Service = this.GetServiceContract(mwm.WebMethodName);
          this.SetSoapHeader(mwm);
        }
      }

    }

    /// <summary>
    /// Names of the tables nested directly under the method's response table, building that table
    /// first if it is missing.
    /// </summary>
    public List<String> GetChildren(MetaWebMethod pMetaWebMethod) {
      var list = new List<String>();
      foreach (DataRelation rel in this.GetDataTable(pMetaWebMethod).ChildRelations) {
        list.Add(rel.ChildTable.TableName);
      }
      return list;
    }

    public void SetSoapHeader(MetaWebMethod pMetaWebMethod) {
      // SOAP headers apply only to root methods under ASMX; in every other case both header fields
      // are cleared.
      if (UseWcf || (!pMetaWebMethod.IsRoot)) {
        pMetaWebMethod.SoapHeader = string.Empty;
        pMetaWebMethod.SoapHeaderTypeName = string.Empty;
        return;
      }
      var mi = this.GetMethodInfo(pMetaWebMethod.WebMethodName);
      foreach (CodeAttributeDeclaration cad in mi.CustomAttributes) {
        if (cad.Name.Contains("SoapHeaderAttribute")) {
          // The first argument of SoapHeaderAttribute names the proxy member that carries the
          // header. The header type is the declared type of the property with that name, taken
          // from the class registered under ServiceName in the type table.
          var soapHeader = ((CodePrimitiveExpression)cad.Arguments[0].Value).Value.ToString();
          pMetaWebMethod.SoapHeader = soapHeader;
          var cf = this.mTypeTable[this.ServiceName] as CodeTypeDeclaration;
          foreach (CodeTypeMember o in cf.Members) {
            if (o.Name == soapHeader) {
              pMetaWebMethod.SoapHeaderTypeName = ((CodeMemberProperty)o).Type.BaseType;
              break;
            }
          }
          break;
        }
      }
    }

    /// <summary>
    /// Writes the generated proxy source and its config file. Language follows the project: C#
    /// selects C#, and any other language selects Visual Basic.
    /// </summary>
    public void SaveProxyCode(String pFileName, string pConfigFileName, String pNamespace) {
      var wpgo = new WsProxyGeneratorOptions();
      wpgo.Namespace = pNamespace;
      wpgo.GenerateConfig = true;

      wpgo.ConfigFileName = pConfigFileName;
      if (mMetaDataSource.Root.CurrentDotNetLanguage == FensaFen.DevTools.DTE.DotNetLanguage.CSharp) {
        wpgo.Language = FensaFen.Persistence.WS.WsProxyGeneratorOptions.LanguageOptions.CSharp;
      } else {
        wpgo.Language = FensaFen.Persistence.WS.WsProxyGeneratorOptions.LanguageOptions.VisualBasic;
      }

      this.ProxyGenerator.SaveGeneratedClass(pFileName, wpgo);
    }

    #region [ Private Properties ]

    /// <summary>
    /// Invalidates everything derived from the old address: it disposes the discovery client,
    /// clears the description, code unit and generator, resets the DataSet and empties the type
    /// table.
    /// </summary>
    private Uri WsdlUri {
      get {
        return mWsdlLocation;
      }
      set {
        mWsdlLocation = value;
        mServiceDescription = null;
        if (mDiscoveryClientProtocol != null) {
          mDiscoveryClientProtocol.Dispose();
        }
        mDiscoveryClientProtocol = null;
        mCodeUnit = null;
        mProxyGenerator = null;
        mDataSet.Reset();
        mTypeTable.Clear();
      }
    }

    /// <summary>
    /// If GetServices just discovered this exact URL, its description and protocol are reused.
    /// Otherwise discovery runs in the background and the document keyed by the URL string is
    /// picked. The static handoff is cleared on either path.
    /// </summary>
    private ServiceDescription ServiceDescription {
      get {
        if (mServiceDescription == null && mWsdlLocation != null) {
          var uri = mWsdlLocation.ToString();
          if (msLastServiceDescription != null
            && msLastServiceDescription.RetrievalUrl == uri) {
            mServiceDescription = msLastServiceDescription;
            mDiscoveryClientProtocol = msLastDiscoveryClientProtocol;
          } else {
            object result;
            if (!BackgroundWorkerForm.Start("Retrieving Service Description", DiscoveryAsync, uri, out result)
              || result == null) {
              // On failure or cancellation nothing is cached, so the next read tries discovery
              // again.
              return null;
            }
            mDiscoveryClientProtocol = result as DiscoveryClientProtocol;
            // Documents are keyed by URL; if no entry has exactly this key, the as cast leaves the
            // description null.
            mServiceDescription = (mDiscoveryClientProtocol.Documents[uri]) as ServiceDescription;
          }
          msLastDiscoveryClientProtocol = null;
          msLastServiceDescription = null;
        }
        return mServiceDescription;
      }
    }

    /// <summary>
    /// On first access this generates proxy code with an empty namespace and then indexes the
    /// generated types.
    /// </summary>
    private CodeCompileUnit CodeUnit {
      get {
        if (mCodeUnit == null) {
          // This order lets LoadTypeTable read CodeUnit again without recursing, because mCodeUnit
          // is already set by then.
          this.GenerateProxyClass("");
          this.LoadTypeTable();
        }
        return mCodeUnit;
      }
    }

    /// <summary>
    /// The config file goes next to the data source file as app.config, or is named "output.config"
    /// when the data source has no file name.
    /// </summary>
    private void GenerateProxyClass(string pNamespace) {
      var wpgo = new WsProxyGeneratorOptions();
      wpgo.Namespace = pNamespace;
      wpgo.GenerateConfig = true;
      var dmlFileName = this.mMetaDataSource.Root.FileName;
      if (string.IsNullOrEmpty(dmlFileName)) {
        wpgo.ConfigFileName = "output.config";
      } else {
        wpgo.ConfigFileName = Path.Combine(Path.GetDirectoryName(dmlFileName), "app.config");
      }
      if (mMetaDataSource.Root.CurrentDotNetLanguage == FensaFen.DevTools.DTE.DotNetLanguage.CSharp) {
        wpgo.Language = FensaFen.Persistence.WS.WsProxyGeneratorOptions.LanguageOptions.CSharp;
      } else {
        wpgo.Language = FensaFen.Persistence.WS.WsProxyGeneratorOptions.LanguageOptions.VisualBasic;
      }
      this.mCodeUnit = ProxyGenerator.GenerateProxyClass(wpgo);
    }

    /// <summary>
    /// The WCF generator is loaded by type name and built with the WSDL's absolute URI. The ASMX
    /// generator wraps mDiscoveryClientProtocol, which stays null until ServiceDescription has been
    /// read.
    /// </summary>
    private IWsProxyGenerator ProxyGenerator {
      get {
        if (mProxyGenerator == null) {
          if (UseWcf) {
            var type = InternalFns.GetFensaFenType("FensaFen.Persistence.WS.Wcf.WcfWsProxyGenerator", true);
            this.mProxyGenerator = Activator.CreateInstance(type, this.mWsdlLocation.AbsoluteUri) as IWsProxyGenerator;

          } else {
            mProxyGenerator = new BasicWsProxyGenerator(mDiscoveryClientProtocol);
          }
        }
        return this.mProxyGenerator;
      }
    }
    #endregion

    #region [ Cache Builder ]

    /// <summary>
    /// Creates a list of the data tables that represent the response from the specified method.
    /// </summary>
    public string[] GetMethodResponseList(MetaWebMethod pMetaWebMethod) {
      // Returns the response table's name first, followed by every table reachable through child
      // relations, in depth-first order.
      var mi = this.GetMethodInfo(pMetaWebMethod.WebMethodName);
      string tableName;

      // A return type in the System namespace gets a table named after the method with one
      // "Result" column. For example, GetCount returning System.Int32 yields table "GetCount" with
      // columns GetCount_Id and Result of type Int32.
      if (mi.ReturnType.BaseType.StartsWith("System")) {
        // for a list or value response
        var dt = CreateDataTable(mi.Name);
        System.Type dt0 = null;
        // DataSet returns are typed as object, because their shape does not appear in the proxy
        // code.
        if (mi.ReturnType.BaseType.Contains("DataSet")) {
          dt0 = typeof(object);
        } else {
          // Type names that cannot be resolved fall back to object. An ArrayRank of 1 gives a
          // vector type such as Int32[], and higher ranks give a multidimensional array.
          dt0 = System.Type.GetType(mi.ReturnType.BaseType);
          if (dt0 == null) {
            dt0 = typeof(object);
          }
          if (mi.ReturnType.ArrayRank > 0) {
            if (mi.ReturnType.ArrayRank == 1) {
              dt0 = dt0.MakeArrayType();
            } else {
              dt0 = dt0.MakeArrayType(mi.ReturnType.ArrayRank);
            }
          }
        }
        if (!dt.Columns.Contains("Result")) {
          var dc = dt.Columns.Add("Result", dt0);
          // Keeps the original CodeDOM type name in the "source type" extended property.
          dc.ExtendedProperties.Add("source type", mi.ReturnType.BaseType);
        }
        tableName = dt.TableName;
      } else {
        //for an object response, since we are getting the method for this we already 
        //know all the Entity graph will be loaded so we can just go and get the table set
        tableName = mi.ReturnType.BaseType;
        this.BuildDataTables(mi.ReturnType.BaseType, null);
      }
      var tableList = new List<string>();
      tableList.Add(tableName);
      GetObjectGraph(tableName, tableList);
      return tableList.ToArray();
    }

    /// <summary>
    /// Forces CodeUnit when the type table is empty, then returns a cached method or searches the
    /// proxy classes, skipping explicit interface implementations; it returns null when no method
    /// matches.
    /// </summary>
    private CodeMemberMethod GetMethodInfo(string pMethodName) {
      if (mTypeTable.Count == 0) {
        var cu = CodeUnit;
      }
      CodeMemberMethod cmm = null;
      if (mMethodTable.TryGetValue(pMethodName, out cmm)) {
        return cmm;
      }
      foreach (CodeTypeDeclaration ctd in mProxyClasses) {
        foreach (CodeTypeMember ctm in ctd.Members) {
          if (ctm is CodeMemberMethod) {
            cmm = ctm as CodeMemberMethod;
            if (cmm.PrivateImplementationType == null) {
              if (ctm.Name == pMethodName) {
                mMethodTable.Add(pMethodName, cmm);
                return cmm;
              }
            }
          }
        }
      }
      return null;
    }


    /// <summary>
    /// Indexes every generated type by its simple name across all namespaces, then selects the
    /// proxy classes from those types.
    /// </summary>
    private void LoadTypeTable() {
      mTypeTable.Clear();
      mProxyClasses.Clear();
      mMethodTable.Clear();

      foreach (CodeNamespace cn in this.CodeUnit.Namespaces) {
        foreach (CodeTypeDeclaration ctd in cn.Types) {
          mTypeTable.Add(ctd.Name, ctd);
        }
      }

      // A class counts as a proxy when any of its base types starts with ClientBase (WCF) or
      // SoapHttpClientProtocol (ASMX).
      foreach (CodeTypeDeclaration ctd in mTypeTable.Values) {
        if (ctd.IsClass && ctd.BaseTypes.Count > 0) {
          foreach (CodeTypeReference ctr in ctd.BaseTypes) {
            if (ctr.BaseType.StartsWith("System.ServiceModel.ClientBase")) {
              mProxyClasses.Add(ctd);
            } else if (ctr.BaseType.StartsWith("System.Web.Services.Protocols.SoapHttpClientProtocol")) {
              mProxyClasses.Add(ctd);
            }
          }
        }
      }
    }

    /// <summary>
    /// Recursively creates the table for pTypeName, links it to currentTable and adds a column for
    /// each public property, including properties of generated base types. A property of a
    /// generated class type recurses into a child table instead of becoming a column.
    /// </summary>
    private void BuildDataTables(string pTypeName, DataTable currentTable) {
      var currentDecl = mTypeTable[pTypeName] as CodeTypeDeclaration;
      // Non-class types reached as nested members are skipped; at the top level, where
      // currentTable is null, an enum still gets a table.
      if (!currentDecl.IsClass && currentTable != null) {
        return;
      }


      // Checked before CreateDataTable adds the table. An existing table only gains a key to the
      // new parent and keeps its columns, which also ends recursion on self-referencing types.
      var contains = this.mDataSet.Tables.Contains(pTypeName);

      var currentDataTbl = this.CreateDataTable(pTypeName);

      // An enum table holds a single string "Result" column.
      if (currentDecl.IsEnum) {
        if (!currentDataTbl.Columns.Contains("Result")) {
          currentDataTbl.Columns.Add("Result", typeof(string));
        }
        return;
      }

      this.CreateForeignKey(currentTable, currentDataTbl);
      if (contains) {
        return;
      }

      // Build a List of CodeTypeDeclarations
      // Start with the current decl then add its base type declarations
      List<CodeTypeDeclaration> declarationlist = new List<CodeTypeDeclaration>();
      declarationlist.Add(currentDecl);
      // The list holds the type itself followed by its generated ancestors, so inherited
      // properties become columns too.
      this.BuildDeclList(currentDecl, declarationlist);
      foreach (CodeTypeDeclaration ctd in declarationlist) {
        foreach (CodeTypeMember ctm in ctd.Members) {
          if (ctm is CodeMemberProperty && ((ctm.Attributes & MemberAttributes.Public) == MemberAttributes.Public)) {
            var cmp = ctm as CodeMemberProperty;
            Type cmpType = null;
            bool? isNullable = null;
            // Only the first custom attribute is examined.
            if (cmp.CustomAttributes.Count > 0) {
              var attr = cmp.CustomAttributes[0];
              // An XmlIgnore property named "<X>Specified" is the serializer's flag for an
              // optional X. It makes column X nullable and adds no column; for example,
              // AgeSpecified marks Age as nullable, but only if Age was added earlier in member
              // order.
              if (attr.Name.Contains("XmlIgnore")) {
                var x = cmp.Name.LastIndexOf("Specified");
                if (x > 0) {
                  var name = cmp.Name.Substring(0, x);
                  if (currentDataTbl.Columns.Contains(name)) {
                    currentDataTbl.Columns[name].AllowDBNull = true;
                  }
                  continue;
                }
              } else if (attr.Name.Contains("XmlElementAttribute")) {
                foreach (CodeAttributeArgument ccaa in attr.Arguments) {
                  if (ccaa.Name == "DataType") {
                    cmpType = GetDataType(((CodePrimitiveExpression)ccaa.Value).Value.ToString());
                  }
                  if (ccaa.Name == "IsNullable") {
                    isNullable = Convert.ToBoolean(((CodePrimitiveExpression)ccaa.Value).Value);
                  }
                }
              }
            }
            if (cmpType == null) {
              // CodeDOM names such as System.Int32 resolve here; generated type names return null
              // and are handled below.
              cmpType = System.Type.GetType(cmp.Type.BaseType);
            }

            if (typeof(Nullable<>).IsAssignableFrom(cmpType)) {
              cmpType = System.Type.GetType(cmp.Type.TypeArguments[0].BaseType);
              isNullable = true;
            }

            // An unresolved type is looked up among the generated types: an enum maps to its XSD
            // base type, and a class becomes a child table with a relation instead of a column.
            if (cmpType == null) {
              var childDec = mTypeTable[cmp.Type.BaseType] as CodeTypeDeclaration;
              if (childDec != null) {
                if (childDec.IsEnum) {
                  cmpType = this.GetEnumType(childDec.Name);
                } else if (childDec.IsClass) {
                  BuildDataTables(childDec.Name, currentDataTbl);
                  continue;
                }
              }
            }

            // Covers enums without an XSD restriction and types that are neither resolved nor
            // generated.
            if (cmpType == null) {
              cmpType = typeof(object);
            }

            // Without an explicit setting, reference types allow null and value types do not.
            if (!isNullable.HasValue) {
              isNullable = !cmpType.IsValueType;
            }

            var dc = currentDataTbl.Columns.Add(ctm.Name, cmpType);
            dc.AllowDBNull = isNullable.Value;
          }
        }
      }
    }

    /// <summary>
    /// Appends the generated base types depth-first; base types outside the type table, such as
    /// System classes, are ignored.
    /// </summary>
    private void BuildDeclList(CodeTypeDeclaration pCurrentDecl, List<CodeTypeDeclaration> pList) {
      foreach (CodeTypeReference ctr in pCurrentDecl.BaseTypes) {
        var childDecl = mTypeTable[ctr.BaseType] as CodeTypeDeclaration;
        if (childDecl != null) {
          pList.Add(childDecl);
          if (childDecl.BaseTypes.Count > 0) {
            this.BuildDeclList(childDecl, pList);
          }
        }
      }
    }

    /// <summary>
    /// Finds the simple type with this name in the service's target namespace and maps the base
    /// type of its restriction; for example, an enum restricting xs:string yields String.
    /// </summary>
    private Type GetEnumType(string pTypeName) {
      XmlQualifiedName qName = new XmlQualifiedName(pTypeName, this.ServiceDescription.TargetNamespace);
      var xst = this.ServiceDescription.Types.Schemas.Find(qName, typeof(XmlSchemaSimpleType)) as XmlSchemaSimpleType;
      if (xst != null && xst.Content is XmlSchemaSimpleTypeRestriction) {
        return this.GetDataType((xst.Content as XmlSchemaSimpleTypeRestriction).BaseTypeName);
      }

      return null;
    }

    /// <summary>
    /// Returns an existing table unchanged. A new table gets a hidden, read-only Guid primary key
    /// named "&lt;Name&gt;_Id"; for example, "Order" gets "Order_Id".
    /// </summary>
    private DataTable CreateDataTable(string pTableName) {
      if (this.mDataSet.Tables.Contains(pTableName)) {
        return this.mDataSet.Tables[pTableName];
      }
      var dt = this.mDataSet.Tables.Add(pTableName);

      var key = string.Format("{0}_Id", pTableName);
      var parentCol = dt.Columns.Add(key, typeof(Guid));
      dt.PrimaryKey = new DataColumn[] { parentCol };
      parentCol.ColumnMapping = MappingType.Hidden;
      parentCol.ReadOnly = true;
      return dt;
    }

    /// <summary>
    /// Adds to the child a hidden column with the parent key's name and type, plus a relation named
    /// "&lt;Parent&gt;_&lt;Child&gt;". For example, Order and Line give column Order_Id in Line and
    /// relation "Order_Line". Nothing is added when the parent is null or the column already
    /// exists.
    /// </summary>
    private void CreateForeignKey(DataTable pParent, DataTable pChild) {
      if (pParent == null) {
        return;
      }
      var parentCol = pParent.PrimaryKey[0];
      var key = parentCol.ColumnName;
      if (!pChild.Columns.Contains(key)) {
        var dc = pChild.Columns.Add(key, parentCol.DataType);
        dc.ColumnMapping = System.Data.MappingType.Hidden;

        var dr = new DataRelation(String.Format("{0}_{1}", pParent.TableName, pChild.TableName), parentCol, dc);
        this.mDataSet.Relations.Add(dr);
      }
    }

    /// <summary>
    /// Only names in the XML Schema namespace are mapped; any other namespace gives null.
    /// </summary>
    private Type GetDataType(XmlQualifiedName pQName) {
      if (pQName.Namespace.Contains("http://www.w3.org/2001/XMLSchema")) {
        return GetDataType(pQName.Name);
      }
      return null;
    }


    /// <summary>
    /// Maps XSD built-in type names to CLR types; date and time both become DateTime, base64Binary
    /// becomes byte[], and unknown names become object.
    /// </summary>
    private Type GetDataType(string pTypeName) {

      if (pTypeName == "int") {
        return typeof(Int32);
      }
      if (pTypeName == "string") {
        return typeof(String);
      }
      if (pTypeName == "boolean") {
        return typeof(Boolean);
      }
      if (pTypeName == "dateTime") {
        return typeof(DateTime);
      }
      if (pTypeName == "long") {
        return typeof(Int32);
      }
      if (pTypeName == "integer") {
        return typeof(Int32);
      }
      if (pTypeName == "positiveInteger") {
        return typeof(Int32);
      }
      if (pTypeName == "nonNegativeInteger") {
        return typeof(Int32);
      }
      if (pTypeName == "short") {
        return typeof(Int16);
      }
      if (pTypeName == "byte") {
        return typeof(Byte);
      }
      if (pTypeName == "double") {
        return typeof(Double);
      }
      if (pTypeName == "decimal") {
        return typeof(Decimal);
      }
      if (pTypeName == "float") {
        return typeof(float);
      }
      if (pTypeName == "date") {
        return typeof(DateTime);
      }
      if (pTypeName == "time") {
        return typeof(DateTime);
      }
      if (pTypeName == "base64Binary") {
        return typeof(byte[]);
      }
      return typeof(object);
    }

    #endregion

    #region [ Static Discovery ]

    /// <summary>
    /// Runs on the background worker. The URL is cut to 50 characters plus "..." for the progress
    /// text, and DiscoverAny is followed by ResolveAll so that referenced documents are loaded too.
    /// </summary>
    static object DiscoveryAsync(object pArgs, BackgroundHelper pHelper) {
      var serviceDiscoveryUri = (string)pArgs;
      var uri = serviceDiscoveryUri;
      if (uri.Length > 50) {
        uri = uri.Substring(0, 50) + "...";
      }
      pHelper.ReportAndCheckProgress(10, "Navigating to " + uri);

      DiscoveryClientProtocol webServiceDiscoveryClientProtocol = null;
      try {
        webServiceDiscoveryClientProtocol = new DiscoveryClientProtocol();
        webServiceDiscoveryClientProtocol.AllowAutoRedirect = true;
        pHelper.ReportAndCheckProgress(50, "Browsing for services");
        webServiceDiscoveryClientProtocol.DiscoverAny(serviceDiscoveryUri);
        // A false result from the progress check at 70 disposes the client and returns null before
        // ResolveAll runs.
        if (!pHelper.ReportAndCheckProgress(70, "Retrieving service description")) {
          webServiceDiscoveryClientProtocol.Dispose();
          return null;
        }
        webServiceDiscoveryClientProtocol.ResolveAll();
        pHelper.ReportAndCheckProgress(100, "Done");
      }
      catch (Exception ex) {
        webServiceDiscoveryClientProtocol.Dispose();
        webServiceDiscoveryClientProtocol = null;
        if (!pHelper.Worker.CancellationPending) {
          System.Windows.Forms.MessageBox.Show(string.Format("{0}\n{1}",
              ex.Message, (ex.InnerException != null ? ex.InnerException.Message : string.Empty)),
              "Service Discovery Failed", System.Windows.Forms.MessageBoxButtons.OK,
              System.Windows.Forms.MessageBoxIcon.Warning);
        }
      }
      return webServiceDiscoveryClientProtocol;

    }

    /// <summary>
    /// Returns the first address extension in port order, whether SOAP 1.1, SOAP 1.2 or HTTP, or an
    /// empty string when there is none.
    /// </summary>
    static string GetServiceAddress(Service pService) {

      foreach (Port port in pService.Ports) {
        foreach (ServiceDescriptionFormatExtension sdfe in port.Extensions) {
          if (sdfe is SoapAddressBinding) {
            return ((SoapAddressBinding)sdfe).Location;
          }
          if (sdfe is Soap12AddressBinding) {
            return ((Soap12AddressBinding)sdfe).Location;
          }
          if (sdfe is HttpAddressBinding) {
            return ((HttpAddressBinding)sdfe).Location;
          }
        }
      }
      return string.Empty;
    }

    #endregion

    /// <summary>
    /// ASMX uses the first service's name. WCF uses the only port type when there is one, otherwise
    /// the port type declaring the operation, and an empty string when none matches.
    /// </summary>
    private string GetServiceContract(String pMethodName) {
      var serviceDescription = this.ServiceDescription;
      if (!UseWcf) {
        return serviceDescription.Services[0].Name;
      }
      if (serviceDescription.PortTypes.Count == 1) {
        return serviceDescription.PortTypes[0].Name;
      }
      foreach (PortType pt in serviceDescription.PortTypes) {
        foreach (var op in pt.Operations) {
          if (((Operation)op).Name == pMethodName) {
            return pt.Name;
          }
        }
      }
      return String.Empty;
    }




    /// <summary>
    /// Depth-first walk in which pList doubles as the visited set, so shared or cyclic tables are
    /// listed once.
    /// </summary>
    private void GetObjectGraph(String pCurrentTableName, List<String> pList) {
      var tableName = string.Empty;
      foreach (DataRelation drel in mDataSet.Tables[pCurrentTableName].ChildRelations) {
        tableName = drel.ChildTable.TableName;
        if (!pList.Contains(tableName)) {
          pList.Add(drel.ChildTable.TableName);
          this.GetObjectGraph(tableName, pList);
        }
      }
    }

    /// <summary>
    /// Builds the response graph on demand. The table is looked up by ResponseTypeName, which must
    /// equal the name GetMethodResponseList gives the table: the method name or the return type
    /// name.
    /// </summary>
    private DataTable GetDataTable(MetaWebMethod pMetaWebMethod) {
      if (!mDataSet.Tables.Contains(pMetaWebMethod.ResponseTypeName)) {
        this.GetMethodResponseList(pMetaWebMethod);
      }
      return this.mDataSet.Tables[pMetaWebMethod.ResponseTypeName];
    }


    /// <summary>
    /// Only root methods get parameters. Existing parameters on the parent MetaEntity are reused by
    /// position so their other settings survive, and only In parameters are counted.
    /// </summary>
    private MetaParameterList GetParameters(MetaWebMethod pMetaWebMethod) {
      var emm = ((MetaEntity)pMetaWebMethod.Parent).MetaParameters;

      var parms = new MetaParameterList();
      if (!pMetaWebMethod.IsRoot) {
        return parms;
      }
      var mwm = this.GetMethodInfo(pMetaWebMethod.WebMethodName);
      int i = 0;
      foreach (CodeParameterDeclarationExpression cpde in mwm.Parameters) {
        if (cpde.Direction == FieldDirection.In) {
          MetaParameter parm;
          if (i < emm.Count) {
            parm = emm[i];
          } else {
            parm = new MetaParameter();
          }
          parm.Name = cpde.Name;
          // Resolvable types record their full CLR name; generated types record their name from
          // the type table.
          var pType = System.Type.GetType(cpde.Type.BaseType);
          string tStr;
          if (pType == null) {
            tStr = (mTypeTable[cpde.Type.BaseType] as CodeTypeDeclaration).Name;
          } else {
            tStr = pType.FullName;
          }
          parm.DataTypeName = tStr;
          parm.Direction = ParameterDirection.Input;
          parm.Size = -1;
          parms.Add(parm);
          i++;
        }
      }
      return parms;
    }

    /// <summary>
    /// Both ends share the single schema name. A relation is included only when both of its tables
    /// are in the entity map, or when no map is given.
    /// </summary>
    private void AddFkSchemas(IList pFkSchemas, String pSchemaName, DataRelationCollection pRelations, EntityMap pEntityMap) {

      String fkName;
      String pkOwnerName;
      String fkOwnerName;
      String pkTableName;
      String fkTableName;
      FkSchema fkSchema = null;

      pkOwnerName = fkOwnerName = pSchemaName;

      foreach (DataRelation dr in pRelations) {
        pkTableName = dr.ParentTable.TableName;
        fkTableName = dr.ChildTable.TableName;

        if ((pEntityMap == null || pEntityMap.Contains(pkOwnerName, pkTableName)) && (pEntityMap == null || pEntityMap.Contains(fkOwnerName, fkTableName))) {
          fkName = dr.RelationName;
          if (fkSchema == null || fkName != fkSchema.FkName || pkOwnerName != fkSchema.PkOwnerName || pkTableName != fkSchema.PkTableName || fkOwnerName != fkSchema.FkOwnerName || fkTableName != fkSchema.FkTableName) {
            fkSchema = new FkSchema(fkName, pkOwnerName, pkTableName, fkOwnerName, fkTableName);
            pFkSchemas.Add(fkSchema);
          }

          var pkColName = dr.ParentColumns[0].ColumnName;
          var fkColName = dr.ChildColumns[0].ColumnName;
          fkSchema.AddColumnMapping(pkColName, fkColName);
        }
      }
    }

    /// <summary>
    /// Service name paired with the retrieval URL of the description it came from, as returned by
    /// GetServices.
    /// </summary>
    public class ServiceInfo {
      private string mServiceName;
      private string mUrl;

      public ServiceInfo(string pServiceName, string pUrl) {
        this.mServiceName = pServiceName;
        this.mUrl = pUrl;
      }
      public string ServiceName {
        get { return this.mServiceName; }
      }
      public string Url {
        get { return this.mUrl; }
      }
    }

  }



}
