using System;

namespace FensaFen.Util {
  /// <summary>
  /// Marks a member whose calls are not traced.
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
  public sealed class DoNotTraceAttribute : Attribute { }

  /// <summary>
  /// Marks a property as visible to web-service clients.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
  public sealed class WebServiceVisibleAttribute : Attribute {
    public WebServiceVisibleAttribute() : this(true) { }
    public WebServiceVisibleAttribute(bool pIsVisible) { IsVisible = pIsVisible; }
    public bool IsVisible { get; private set; }
  }

  /// <summary>
  /// An item with a name that is unique within its <see cref="INamedCollection"/>.
  /// </summary>
  [Serializable]
  public class NamedCollectionItem {
    public NamedCollectionItem() { }
    public NamedCollectionItem(string pName) { mName = pName; }

    /// <summary>The collection the item belongs to; it is asked whether a new name is taken.</summary>
    [System.Xml.Serialization.XmlIgnore, System.ComponentModel.Browsable(false)]
    public INamedCollection Collection {
      get { return mCollection; }
      set { mCollection = value; }
    }

    public virtual string Name {
      get { return mName; }
      set {
        if (value == mName) return;
        var oldName = mName;
        mName = value;
        if (mCollection != null && mCollection.NameExists(this)) {
          mName = oldName;
          throw new ArgumentException("The name '" + value + "' is already in use");
        }
      }
    }

    public override string ToString() { return mName; }

    [NonSerialized]
    private INamedCollection mCollection;
    private string mName;
  }
}
