/*
 * Describes the web method generated for a MetaEntity and the child entities its response depends
 * on, stored as MetaDependency items. Setting Service or ProxyName marks the model modified once
 * the object has a Root. Reading Dependencies first re-resolves each dependency against the parent
 * entity's child relations while the root is modified, so names and ids follow renamed or deleted
 * children. GetDependentEntities walks those dependencies, optionally through each child's own web
 * method, to collect the entities involved.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace FensaFen.DevTools.Orm {
  public class MetaWebMethod : MetaBase {

    private string mService = string.Empty;
    private string mWebMethodName = string.Empty;
    private string mResponseTypeName;
    private string mProxyName;
    private bool mIsRoot;
    private bool mIsBase;
    private string mSoapHeader;
    private string mSoapHeaderTypeName;
    private List<MetaDependency> mDependencies = new List<MetaDependency>();
    private string[] mResponseList;
    
    public MetaWebMethod() {
    }

    /// <summary>
    /// Dependencies is appended from the source's list, so both objects hold the same
    /// MetaDependency instances; reading it on the source runs that object's fixup first.
    /// </summary>
    internal MetaWebMethod(MetaWebMethod pMetaWebMethod) : this() {
      this.Service = pMetaWebMethod.Service;
      this.WebMethodName = pMetaWebMethod.WebMethodName;
      this.ResponseTypeName = pMetaWebMethod.ResponseTypeName;
      this.ProxyName = pMetaWebMethod.ProxyName;
      this.IsRoot = pMetaWebMethod.IsRoot;
      this.Dependencies = pMetaWebMethod.Dependencies;
      this.SoapHeader = pMetaWebMethod.SoapHeader;
      this.SoapHeaderTypeName = pMetaWebMethod.SoapHeaderTypeName;
    }

    [XmlAttribute(AttributeName = "service")]
    public string Service {
      get {
        return mService;
      }
      set {
        mService = value;
        if (this.Root != null)
          MarkModified();
      }
    }
    
    [XmlAttribute(AttributeName = "methodName")]
    public string WebMethodName {
      get {
        return mWebMethodName;
      }
      set {
        mWebMethodName = value;
      }
    }

    [XmlAttribute(AttributeName = "responseTypeName")]
    public string ResponseTypeName {
      get {
        return mResponseTypeName;
      }
      set {
        mResponseTypeName = value;
      }
    }

    [XmlAttribute(AttributeName = "proxyName")]
    public string ProxyName {
      get {
        // An empty or null proxy name falls back to Service.
        if (string.IsNullOrEmpty(mProxyName))
          return Service;
        return mProxyName;
      }
      set {
        mProxyName = value;
        if (this.Root != null)
          MarkModified();
      }
    }

    /// <summary>
    /// Computed from the root namespace and the data source's web service folder; namespace Shop
    /// with folder Ws gives Shop.Ws. The empty setter lets XmlSerializer, which writes only
    /// settable properties, emit the value, while values read back are ignored.
    /// </summary>
    [XmlAttribute(AttributeName = "proxyNamespace")]
    public string ProxyNamespace {
      get {
        MetaEntity entity = (MetaEntity)Parent;
        if (entity == null || entity.MetaDataSource == null)
          return string.Empty;
        String wsFolder = entity.MetaDataSource.WebServiceFolder;
        return string.Format("{0}.{1}", Root.Namespace, wsFolder);
      }
      set {
      }
    }

    [XmlAttribute(AttributeName = "soapHeader")]
    public String SoapHeader {
      get {
        return mSoapHeader;
      }
      set {
        mSoapHeader = value;
      }
    }

    [XmlAttribute(AttributeName = "soapHeaderType")]
    public String SoapHeaderTypeName {
      get {
        return mSoapHeaderTypeName;
      }
      set {
        mSoapHeaderTypeName = value;
      }
    }

    [XmlElement(ElementName = "dependency")]
    public List<MetaDependency> Dependencies {
      get {
        FixupDependencies(true);
        return mDependencies;
      }
      // Appends instead of replacing; a null value changes nothing.
      set {
        if (value != null)
          mDependencies.AddRange(value);
      }
    }

    [XmlAttribute(AttributeName = "isRoot")]
    public Boolean IsRoot {
      get {
        return mIsRoot;
      }
      set {
        mIsRoot = value;
      }
    }

    [XmlIgnore]
    public Boolean IsBase {
      get {
        return mIsBase;
      }
      set {
        mIsBase = value;
      }
    }

    [XmlIgnore]
    public String[] ResponseList {
      get { return mResponseList; }
      set { mResponseList = value; }
    }

    [XmlIgnore]
    public string QualifiedName {
      get {
        if (Service == null)
          return WebMethodName;
        else
          return Service + "." + WebMethodName;
      }
    }

    /// <summary>
    /// Replaces every dependency with an unresolved one (empty target, class id 0); the next read
    /// of Dependencies looks these up by name while the root is modified.
    /// </summary>
    public void SetDependentChildren(List<String> pSourceNames) {
      mDependencies.Clear();
      foreach (var sourceName in pSourceNames) {
        mDependencies.Add(new MetaDependency(sourceName, ""));
      }
    }

    /// <summary>
    /// The parent is seeded into the list so the walk never adds it as a dependent, then removed.
    /// Without pDeep, only this method's direct dependencies are returned.
    /// </summary>
    public List<MetaEntity> GetDependentEntities(bool pDeep) {
      List<MetaEntity> result = new List<MetaEntity>();
      result.Add((MetaEntity)this.Parent);
      GetAllDependentEntities(result, pDeep);
      result.RemoveAt(0);
      return result;
    }

    private void GetAllDependentEntities(List<MetaEntity> pEntities, Boolean pDeep) {
      MetaEntity childEntity;
      foreach (var dependency in this.Dependencies) {
        childEntity = Root.GetMetaEntityById(dependency.ChildClassId);
        // Skipping entities already collected also stops the deep recursion from looping.
        if (childEntity == null || pEntities.Contains(childEntity))
          continue;
        Boolean addEntity = true;    
        if (pDeep) {
          // only use relationship when all parent one-many entities are already present
          // - otherwise would move up to parent chain or down to other multnot1 chain
          foreach (var rel in Root.GetAssociatedRelations(childEntity)) {
            // A child is taken only if every parent of a relation where it is the child is already
            // collected; with parents A and B and only A collected, it is skipped.
            if (rel.ChildClassId == childEntity.ClassId && !pEntities.Contains(rel.ParentEntity)) {
              addEntity = false;
              break;
            }
          }
        }
        if (addEntity) {
          pEntities.Add(childEntity);
          // Recurse upon child entities -- but don't trace back up the parent chains!
          if (pDeep)
            childEntity.MetaWebMethod.GetAllDependentEntities(pEntities, true);
        }
      }
    }

    private void FixupDependencies(Boolean pCheckEntityModified) {
      MetaEntity entity = (MetaEntity)Parent;
      // Nothing is re-resolved while the root is unmodified.
      if (entity == null || !Root.Modified)
        return;
      foreach (var dependency in mDependencies) {
        MetaRelation rel;
        // A resolved class id is preferred; an id of 0 falls back to lookup by source name.
        if (dependency.ChildClassId > 0)
          rel = entity.GetRelationToChild(dependency.ChildClassId);
        else
          rel = entity.GetRelationToNamedChild(dependency.SourceName);
        if (rel != null) {
          dependency.TargetName = rel.ChildClassName;
          dependency.ChildClassId = rel.ChildClassId;
        } else {
          // Could not find related child - probably deleted - clear dependency
          dependency.TargetName = "";
          dependency.ChildClassId = 0;
        }
      }
    }

  }
}
