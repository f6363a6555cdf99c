using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FensaFen.Core;
using System.Runtime.Serialization;
namespace FensaFen.Linq {
  #region ConstructorInfoWrapperDCS 

  /// <summary>
  /// DataContractSerializer friendly version of <see cref="ConstructorInfo"/> that allows for serialization and deserialization across processes.
  /// </summary>
  [DataContract]
  public  class ConstructorInfoWrapperDCS : MethodBaseWrapperDCS, IConstructorInfoWrapper {

    /// <summary>
    /// Builds a wrapper around an existing constructor; the setter captures what is needed to look
    /// the constructor up again after deserialization.
    /// </summary>
    public static ConstructorInfoWrapperDCS Create(ConstructorInfo constructorInfo) {
      return new ConstructorInfoWrapperDCS() { ConstructorInfo = constructorInfo };
    }

    /// <summary>
    /// Default ctor - Will create a null instance.
    /// </summary>
    protected ConstructorInfoWrapperDCS() {
    }

    /// <summary>
    /// The underlying ConstructorInfo for this wrapper.
    /// </summary>
    public ConstructorInfo ConstructorInfo {
      get {
        // The cast assumes Restore hands back the member located by FindMember below, which is
        // always a ConstructorInfo here.
        return (ConstructorInfo)Restore();
      }
      set {
        Initialize(value);
      }
    }

    /// <summary>
    /// Provides a common setup function to use across all constructors.
    /// </summary>
    protected void Initialize(ConstructorInfo constructorInfo) {
      base.Initialize(constructorInfo);
    }


    /// <summary>
    /// Looks the constructor up by parameter types only, so the match is exact on signature;
    /// constructors have no name or generic arguments to disambiguate.
    /// </summary>
    protected override MemberInfo FindMember() {
      var ci = DeclaringTypeWrapper.Type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
        null, ParameterTypeWrappers.Select(w=> w.Type).ToArray(), null);
      if (ci == null) {
        // Fails loudly rather than returning null so a deserialized expression never carries a
        // missing constructor.
        throw new Exception("Unable to locate constructor for: " + DeclaringTypeWrapper.Type.Name);
      }
      return ci;
    }

    public override bool Equals(object obj) {
      if (object.ReferenceEquals(this, obj)) {
        return true;
      }
      var m = obj as ConstructorInfoWrapperDCS;
      if (m == null) return false;
      // A null Name means the wrapper was created without a member, so equality falls back to the
      // base comparison.
      if (this.Name == null) {
        return base.Equals(obj);
      }
      return Name.Equals(m.Name) &&
        this.DeclaringTypeWrapper.Equals(m.DeclaringTypeWrapper) &&
        ParameterTypeWrappers.SequenceEqual(m.ParameterTypeWrappers);
    }

    /// <summary>
    /// Must combine the same parts as Equals so equal wrappers land in the same hash bucket.
    /// </summary>
    public override int GetHashCode() {
      if (this.Name == null) {
        return base.GetHashCode();
      }
      return Name.GetHashCode() ^
        this.DeclaringTypeWrapper.GetHashCode() ^
        ParameterTypeWrappers.GetAggregateHashCode();
    }


  }
  #endregion

  #region FieldInfoWrapper
  /// <summary>
  /// DataContractSerializer friendly version of <see cref="FieldInfo"/> that allows for serialization and deserialization across processes.
  /// </summary>
  [DataContract]
  public  class FieldInfoWrapper : MemberInfoWrapper, IFieldInfoWrapper {

    /// <summary>
    /// This wrapper serializes the FieldInfo itself as a data member, unlike the DCS variant, which
    /// serializes names and type wrappers.
    /// </summary>
    public static FieldInfoWrapper Create(FieldInfo fieldInfo) {
      return new FieldInfoWrapper() { FieldInfo = fieldInfo };
    }

    protected FieldInfoWrapper() {
    }

    /// <summary>
    /// The underlying FieldInfo for this wrapper.
    /// </summary>
    [DataMember]
    public FieldInfo FieldInfo {
      get {
        return (FieldInfo)MemberInfo;
      }
      set {
        MemberInfo = value;
      }
    }
  }
  #endregion

  #region FieldInfoWrapperDCS
  /// <summary>
  /// DataContractSerializer friendly version of <see cref="FieldInfo"/> that allows for serialization and deserialization across processes.
  /// </summary>
  [DataContract]
  public  class FieldInfoWrapperDCS : MemberInfoWrapperDCS, IFieldInfoWrapper {

    public static FieldInfoWrapperDCS Create(FieldInfo fieldInfo) {
      return new FieldInfoWrapperDCS() { FieldInfo = fieldInfo };
    }

    protected FieldInfoWrapperDCS() {
    }

    /// <summary>
    /// The underlying FieldInfo for this wrapper.
    /// </summary>
    public FieldInfo FieldInfo {
      get {
        return (FieldInfo)Restore();
      }
      set {
        Initialize(value);
      }
    }

    /// <summary>
    /// The field type is carried only for equality and hashing; FindMember looks the field up by
    /// name alone.
    /// </summary>
    [DataMember]
    public ITypeWrapper FieldTypeWrapper { get; set; }

    /// <summary>
    /// Provides a common setup function to use across all constructors.
    /// </summary>
    protected void Initialize(FieldInfo fieldInfo) {
      base.Initialize(fieldInfo);
      // Stops after base setup for a null field so FieldType is never read from a null reference.
      if (IsNull) {
        return;
      }
      this.FieldTypeWrapper = new TypeWrapper(fieldInfo.FieldType);

    }

    
    protected override MemberInfo FindMember() {
      // DeclaredOnly means an inherited field is found only if DeclaringTypeWrapper names the type
      // that declares it.
      var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;
      // NonPublic is added so private and internal fields resolve as well as public ones.
      flags |= BindingFlags.NonPublic;
      var fi = this.DeclaringTypeWrapper.Type.GetField(this.Name, flags);
      if (fi == null) {
        throw new Exception("Unable to locate field: " + Name);
      }
      return fi;
    }

    public override bool Equals(object obj) {
      if (object.ReferenceEquals(this, obj)) {
        return true;
      }
      var m = obj as FieldInfoWrapperDCS;
      if (m == null) return false;
      if (this.Name == null) {
        return base.Equals(obj);
      }
      // FieldTypeWrapper must be non-null whenever Name is set, which Initialize ensures by
      // setting both together.
      return Name.Equals(m.Name) &&
        this.DeclaringTypeWrapper.Equals(m.DeclaringTypeWrapper) &&
        this.FieldTypeWrapper.Equals(m.FieldTypeWrapper);
    }

    public override int GetHashCode() {
      if (this.Name == null) {
        return base.GetHashCode();
      }
      // XOR of the parts; matches the three terms compared in Equals.
      return Name.GetHashCode() ^
        this.DeclaringTypeWrapper.GetHashCode() ^
        this.FieldTypeWrapper.GetHashCode();
    }


  }
  #endregion

  #region PropertyInfoWrapper
  /// <summary>
  /// DataContractSerializer friendly version of <see cref="PropertyInfo"/> that allows for serialization and deserialization across processes.
  /// </summary>
  [DataContract]
  public  class PropertyInfoWrapper: MemberInfoWrapper, IPropertyInfoWrapper {

    public static PropertyInfoWrapper Create(PropertyInfo propertyInfo) {
      return new PropertyInfoWrapper() { PropertyInfo = propertyInfo };
    }

    protected PropertyInfoWrapper() {
    }

    /// <summary>
    /// The underlying PropertyInfo for this wrapper.
    /// </summary>
    [DataMember]
    public PropertyInfo PropertyInfo {
      get {
        return (PropertyInfo)MemberInfo;
      }
      set {
        MemberInfo = value;
      }
    }
  }
  #endregion

  #region PropertyInfoWrapperDCS
  /// <summary>
  /// DataContractSerializer friendly version of <see cref="PropertyInfo"/> that allows for serialization and deserialization across processes.
  /// </summary>
  [DataContract]
  public  class PropertyInfoWrapperDCS : MemberInfoWrapperDCS, IPropertyInfoWrapper {

    public static PropertyInfoWrapperDCS Create(PropertyInfo propertyInfo) {
      return new PropertyInfoWrapperDCS() { PropertyInfo = propertyInfo };
    }

    protected PropertyInfoWrapperDCS() {
    }

    /// <summary>
    /// The underlying PropertyInfo for this wrapper.
    /// </summary>
    public PropertyInfo PropertyInfo {
      get {
        return (PropertyInfo)Restore();
      }
      set {
        Initialize(value);
      }
    }

    /// <summary>
    /// Not used by Equals or FindMember; properties are identified by declaring type and name
    /// alone.
    /// </summary>
    [DataMember]
    public ITypeWrapper PropertyTypeWrapper { get; set; }

    /// <summary>
    /// Provides a common setup function to use across all constructors.
    /// </summary>
    protected void Initialize(PropertyInfo propertyInfo) {
      base.Initialize(propertyInfo);
      if (IsNull) {
        return;
      }
      this.PropertyTypeWrapper = new TypeWrapper(propertyInfo.PropertyType);

    }

    
    protected override MemberInfo FindMember() {
      // Same binding rules as fields: declared on this exact type, instance or static, any
      // visibility.
      var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;
      flags |= BindingFlags.NonPublic;
      // GetProperty by name throws AmbiguousMatchException if the type declares several properties
      // of that name, as with overloaded indexers.
      var pi = this.DeclaringTypeWrapper.Type.GetProperty(this.Name, flags);
      if (pi == null) {
        throw new Exception("Unable to locate property: " + Name);
      }
      return pi;
    }

    public override bool Equals(object obj) {
      if (object.ReferenceEquals(this, obj)) {
        return true;
      }
      var m = obj as PropertyInfoWrapperDCS;
      if (m == null) return false;
      if (this.Name == null) {
        return base.Equals(obj);
      }
      // Property type is left out, so two wrappers with the same name on the same type compare
      // equal.
      return Name.Equals(m.Name) &&
        this.DeclaringTypeWrapper.Equals(m.DeclaringTypeWrapper);

    }

    public override int GetHashCode() {
      if (this.Name == null) {
        return base.GetHashCode();
      }
      return Name.GetHashCode() ^
        this.DeclaringTypeWrapper.GetHashCode();
    }


  }
  #endregion

  #region MethodInfoWrapper
  /// <summary>
  /// DataContractSerializer friendly version of <see cref="MethodInfo"/> that allows for serialization and deserialization across processes.
  /// </summary>
  [DataContract]
  public  class MethodInfoWrapper : MethodBaseWrapper, IMethodInfoWrapper {

    public static MethodInfoWrapper Create(MethodInfo methodInfo) {
      return new MethodInfoWrapper() { MethodInfo = methodInfo };
    }

    protected MethodInfoWrapper() {
    }

    /// <summary>
    /// The underlying MethodInfo for this wrapper.
    /// </summary>
    [DataMember]
    public MethodInfo MethodInfo {
      get {
        return (MethodInfo)MemberInfo;
      }
      set {
        MemberInfo = value;
      }
    }
  }
  #endregion

  #region MethodInfoWrapperDCS
  /// <summary>
  /// DataContractSerializer friendly version of <see cref="MethodInfo"/> that allows for serialization and deserialization across processes.
  /// </summary>
  [DataContract]
  public  class MethodInfoWrapperDCS : MethodBaseWrapperDCS, IMethodInfoWrapper {

    /// <summary>
    /// Records return type and generic arguments in addition to what the base wrapper keeps, so
    /// generic and overloaded methods can be told apart.
    /// </summary>
    public static MethodInfoWrapperDCS Create(MethodInfo methodInfo) {
      return new MethodInfoWrapperDCS() { MethodInfo = methodInfo };
    }

    protected MethodInfoWrapperDCS() {
    }

    /// <summary>
    /// The underlying MethodInfo for this wrapper.
    /// </summary>
    public MethodInfo MethodInfo {
      get {
        return (MethodInfo)Restore();
      }
      set {
        Initialize(value);
      }
    }

    [DataMember]
    public ITypeWrapper ReturnTypeWrapper { get; set; }
    [DataMember]
    public List<ITypeWrapper> GenericArgsTypeWrappers { get; set; }

    /// <summary>
    /// Provides a common setup function to use across all constructors.
    /// </summary>
    protected void Initialize(MethodInfo methodInfo) {
      base.Initialize(methodInfo);
      if (IsNull) {
        return;
      }
      this.ReturnTypeWrapper = new TypeWrapper(methodInfo.ReturnType);
      // Empty list for a non-generic method, so FindMember passes an empty generic argument array
      // rather than null.
      this.GenericArgsTypeWrappers = methodInfo.GetGenericArguments().Select(t => new TypeWrapper(t)).Cast<ITypeWrapper>().ToList();

    }

    
    protected override MemberInfo FindMember() {
      var flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;
      flags |= BindingFlags.NonPublic;
      // Name alone is not enough for overloaded or generic methods, so both generic arguments and
      // parameter types are passed to the lookup.
      var mi = TypeFns.FindMethod(DeclaringTypeWrapper.Type, Name, flags,
        GenericArgsTypeWrappers.Select( w=> w.Type).ToArray(),
        ParameterTypeWrappers.Select(w => w.Type).ToArray());
      if (mi == null) {
        throw new Exception("Unable to locate Method: " + Name);
      }
      return mi;
    }

    public override bool Equals(object obj) {
      if (object.ReferenceEquals(this, obj)) {
        return true;
      }
      var m = obj as MethodInfoWrapperDCS;
      if (m == null) return false;
      if (this.Name == null) {
        return base.Equals(obj);
      }
      // Return type is compared too, which distinguishes methods whose names and parameters match
      // but whose return types differ.
      return Name.Equals(m.Name) &&
        this.ReturnTypeWrapper.Equals(m.ReturnTypeWrapper) &&
        this.DeclaringTypeWrapper.Equals(m.DeclaringTypeWrapper) &&
        GenericArgsTypeWrappers.SequenceEqual(m.GenericArgsTypeWrappers) &&
        ParameterTypeWrappers.SequenceEqual(m.ParameterTypeWrappers);
    }

    public override int GetHashCode() {
      if (this.Name == null) {
        return base.GetHashCode();
      }
      // Same five parts as Equals, so hashing stays consistent with equality.
      return Name.GetHashCode() ^
        this.ReturnTypeWrapper.GetHashCode() ^
        this.DeclaringTypeWrapper.GetHashCode() ^
        GenericArgsTypeWrappers.GetAggregateHashCode() ^
        ParameterTypeWrappers.GetAggregateHashCode();
    }


  }
  #endregion

}
