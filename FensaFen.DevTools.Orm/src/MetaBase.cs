/*
 * Base for metadata nodes that form a tree through Parent links, with change events, XML-based
 * cloning and names kept unique among siblings. Assigning Parent drives setup: it registers the
 * node with the new parent's root, then Fixup recomputes the unique name, then OnParentChanged
 * runs. The root is set first because the reserved-word check reads it. MarkModified passes the
 * mark upward through each parent. Cloning serializes the runtime type to XML and reads it back,
 * and since Parent, Root and UniqueName are ignored by the serializer, the copy starts detached.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Collections;
using System.IO;
using FensaFen.Util;

namespace FensaFen.DevTools.Orm {
  public class MetaBase : IHasParent {
  

    #region Events
    public event EventHandler<PropertyValueChangedEventArgs> PropertyValueChanged;
    public event EventHandler<PropertyValueChangingEventArgs> PropertyValueChanging;
    #endregion

    #region Event callbacks

    protected virtual void OnParentChanged() {}

    protected virtual void OnPropertyValueChanged(PropertyValueChangedEventArgs pArgs) {
      if (PropertyValueChanged != null) PropertyValueChanged(this, pArgs);
    }
    /// <summary>
    /// Returns false when any handler set Cancel, which lets the caller skip the change.
    /// </summary>
    protected bool OnPropertyValueChanging(PropertyValueChangingEventArgs pArgs) {
      if (PropertyValueChanging != null) PropertyValueChanging(this, pArgs);
      return !pArgs.Cancel;
    }
    #endregion

    #region Public methods 

    public virtual void Register(OrmRoot pRoot) {
      mRoot = pRoot;
    }
    public virtual void Fixup() {
      ForceUniqueName();
    }
   
    public virtual void MarkModified() {
      if (Parent != null) {
        Parent.MarkModified();
      }
    }
   
    /// <summary>
    /// Matches the exact runtime type only, not subclasses. The search starts at this node's parent
    /// and returns null once it passes the top of the tree.
    /// </summary>
    public IHasParent GetParentOfType(Type pType) {
      
      IHasParent parent = this;
      if (parent.Parent == null) return null;
      do {
        parent = parent.Parent;
        if (parent.GetType() == pType) return parent;
      } while (parent.Parent != null);
      return null;
    }

    public virtual string SerializeToString() {
      
      XmlSerializer ser = new XmlSerializer(GetType());
      StringWriter textWriter = new StringWriter();
      ser.Serialize(textWriter, this);
      return textWriter.GetStringBuilder().ToString();
    }
    public virtual object DeserializeFromString(string pString) {
      
      XmlSerializer ser = new XmlSerializer(GetType());
      StringReader textReader = new StringReader(pString);
      return ser.Deserialize(textReader);
    }
    public virtual object Clone() {
      
      string xml = SerializeToString();
      return DeserializeFromString(xml);
    }
    
    #endregion

    #region Public properties

    [XmlIgnore]
    public virtual IHasParent Parent {
      get { return mParent; }
      // The value must be non-null, because its Root is read at once.
      set {
        mParent = value;
        Register(mParent.Root);
        Fixup();
        OnParentChanged();
      }
    }

    [XmlIgnore]
    public virtual OrmRoot Root {
      get { return mRoot; }
    }

    [XmlIgnore]
    public string UniqueName {
      get { return mUniqueName; }
      set { mUniqueName = value; }
    }
    #endregion

    #region Non-public methods 

    public void ForceUniqueName() {
      string currUniqueName = UniqueName;
      // Clearing the field first stops GetUniqueName's early return for an unchanged name, so the
      // current name is checked against siblings again.
      mUniqueName = null;
      mUniqueName = GetUniqueName(currUniqueName);
    }

    protected string GetUniqueName(string pName) {
      pName = pName.Trim();
      if (mUniqueName == pName) {
        return pName;
      }
      if (String.IsNullOrEmpty(pName)) {
        return pName;
      }

      string name = StringFns.MakeValidIdentifier(pName);
      int index = 0;
      string baseName = name;

      if(Root != null && Root.CurrentDotNetLanguage != null && UtilFns.IsReservedWord(Root.CurrentDotNetLanguage, baseName)){
        name = baseName + "_";
      }

      // break apart baseName, if it already has an index on it
      int i = name.LastIndexOf("_");
      // A numeric tail after the last underscore sets where the counter starts. For "Order_2",
      // baseName is "Order" and index is 2, so a clash gives "Order_3". A reserved-word name
      // ending in "_" has no tail, so a clash on it gives the original word plus "_1".
      bool hasIndex = i >= 0 && i < name.Length - 1 && Int32.TryParse(name.Substring(i + 1), out index);
      if (hasIndex) {
        baseName = name.Substring(0, i);
      }

      while (NameExists(name)) {
        name = baseName + "_" + (++index);
      }
      
      return name;
    }

    /// <summary>
    /// Siblings are the items of the parent read as a list. Each is compared by its stored name,
    /// ignoring case, and this node itself is skipped.
    /// </summary>
    protected virtual bool NameExists(string pName) {
      IList parentList = (IList) Parent;
      if (parentList == null) {
        return false;
      }
      foreach (MetaBase metaBase in parentList) {
        if (metaBase != this) {
          if (String.Compare(metaBase.mUniqueName, pName, true) == 0) {
            return true;
          }
        }
      }
      return false;
    }
    #endregion

    #region Protected, Private & Internal methods and fields 
    private IHasParent mParent;
    private OrmRoot mRoot;
    protected string mUniqueName = String.Empty;
    #endregion
  }
}
