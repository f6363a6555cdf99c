/*
 * Holds one web-method dependency for XML serialization: a source name, the resolved target class
 * name and its class id, written as the source, target and classId attributes. A class id of 0
 * marks a dependency with no resolved child.
 */
using System;
using System.Xml.Serialization;

namespace FensaFen.DevTools.Orm
{
  public class MetaDependency
  {
    private String mKey;
    private String mValue;
    private int mChildClassId;

    public MetaDependency()
    {
    }

    public MetaDependency(String pSourceName, String pTargetName)
    {
      mKey = pSourceName;
      mValue = pTargetName;
      mChildClassId = 0;
    }

    [XmlAttribute(AttributeName = "source")]
    public String SourceName
    {
      get
      {
        return mKey;
      }
      set
      {
        mKey = value;
      }
    }

    [XmlAttribute(AttributeName = "target")]
    public String TargetName
    {
      get
      {
        return mValue;
      }
      set
      {
        mValue = value;
      }
    }

    [XmlAttribute(AttributeName = "classId")]
    public int ChildClassId
    {
      get
      {
        return mChildClassId;
      }
      set
      {
        mChildClassId = value;
      }
    }

  }
}
