using System.Xml.Serialization;

namespace FensaFen.DevTools.Orm {
  /// <summary>
  /// One value of an enum class: a row of its lookup table (id and description) and the name the
  /// generated member takes.
  /// </summary>
  public class MetaEnum : MetaBase {
    private string mId;
    private string mDescription;
    private bool mIsVisible;
    private bool mUpdateFromDescription;

    [XmlAttribute(AttributeName = "id")]
    public string Id {
      get { return mId; }
      set { mId = value; }
    }

    [XmlAttribute(AttributeName = "name")]
    public string Name {
      get { return UniqueName; }
      set {
        if (UniqueName == value) return;
        UniqueName = GetUniqueName(value ?? string.Empty);
        MarkModified();
      }
    }

    [XmlAttribute(AttributeName = "description")]
    public string Description {
      get { return mDescription; }
      set {
        mDescription = value;
        // The name follows the description while asked to.
        if (mUpdateFromDescription) Name = value;
      }
    }

    [XmlAttribute(AttributeName = "isVisible")]
    public bool IsVisible {
      get { return mIsVisible; }
      set {
        if (mIsVisible == value) return;
        mIsVisible = value;
        MarkModified();
      }
    }

    [XmlAttribute(AttributeName = "updateFromDescription")]
    public bool UpdateFromDescription {
      get { return mUpdateFromDescription; }
      set {
        if (mUpdateFromDescription == value) return;
        mUpdateFromDescription = value;
        if (value && !string.IsNullOrEmpty(mDescription)) Name = mDescription;
        MarkModified();
      }
    }
  }
}
