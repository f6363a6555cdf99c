using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Globalization;
using FensaFen.Util;

namespace FensaFen.Verification {
  /// <summary>
  /// One verifier declared in a &lt;verifiers&gt; configuration section: its verifierType and
  /// applicableType, plus any other attributes (propertyName, isRequired, minValue, ...) that the
  /// verifier's args read with <see cref="GetValue{T}"/>.
  /// </summary>
  public class VerifierElement : ConfigurationElement {

    [ConfigurationProperty("verifierType", IsRequired = true)]
    public string VerifierTypeName {
      get { return (string)base["verifierType"]; }
      set { base["verifierType"] = value; }
    }

    [ConfigurationProperty("applicableType", IsRequired = true)]
    public string ApplicableTypeName {
      get { return (string)base["applicableType"]; }
      set { base["applicableType"] = value; }
    }

    public Type VerifierType { get { return LoadType(VerifierTypeName); } }

    public Type ApplicableType { get { return LoadType(ApplicableTypeName); } }

    /// <summary>The raw text of an attribute; null when the element does not have it.</summary>
    public new string this[string pName] {
      get {
        if (pName == "verifierType") return VerifierTypeName;
        if (pName == "applicableType") return ApplicableTypeName;
        string value;
        return mValues.TryGetValue(pName, out value) ? value : null;
      }
    }

    /// <summary>The attribute converted to the type (null or the type's default when it is absent).</summary>
    public object GetValue(string pName, Type pType) {
      var text = this[pName];
      var type = TypeFns.GetTypeUnderlyingNullableType(pType);
      if (text == null) return pType.IsValueType && type == pType ? Activator.CreateInstance(pType) : null;
      if (type == typeof(string)) return text;
      if (type == typeof(Type)) return LoadType(text);
      return TypeDescriptor.GetConverter(type).ConvertFromString(null, CultureInfo.InvariantCulture, text);
    }

    public T GetValue<T>(string pName) {
      return (T)GetValue(pName, typeof(T));
    }

    internal string Key {
      get {
        var key = VerifierTypeName + "|" + ApplicableTypeName;
        foreach (var pair in mValues) key += "|" + pair.Key + "=" + pair.Value;
        return key;
      }
    }

    protected override bool OnDeserializeUnrecognizedAttribute(string pName, string pValue) {
      mValues[pName] = pValue;
      return true;
    }

    private static Type LoadType(string pTypeName) {
      if (String.IsNullOrEmpty(pTypeName)) return null;
      var type = Type.GetType(pTypeName, false) ?? ReflectionFns.GetLatestType(pTypeName.Split(',')[0].Trim(), false, false);
      if (type == null) throw new FensaFenException("Unable to load type: {0}", pTypeName);
      return type;
    }

    private readonly SortedDictionary<string, string> mValues = new SortedDictionary<string, string>();
  }
}
