using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel.Design.Serialization;
using System.Data.Entity.Core.Metadata.Edm;
using System.Globalization;
using System.Linq;
using FensaFen.Core;
using Microsoft.CSharp;
using Microsoft.VisualBasic;

namespace FensaFen.EntityModel.Edm.Metadata {
  #region NamingService
  /// <summary>NamingService is a class that performs name formatting.</summary>
  /// <devdoc>
  ///   Unfortunately due to the generated nature of the code, it is more difficult to ensure that certain
  ///   language rules are properly followed (e.g. only allowing identifiers that begin with an ALPHA, or '_',
  ///   or just naively returning a string if it doesn't match an entry in a C# or VB keyword table).  Instead,
  ///   we use the existing CodeDom implementations for each language to format names.
  /// </devdoc>
  /// <exclude/>
  public class NamingService {

    #region Public Methods

    #region CTOR

    /// <summary>
    /// Constructs a new instance of the <see cref="NamingService"/> class.
    /// </summary>
    /// <param name="language">
    /// The <b>DotNetLanguage</b> to use for processing names.
    /// </param>
    public NamingService(DotNetLanguage language) {
      // Only C# and VB get a provider; for any other language CodeDomProvider stays null and every
      // method that formats through it throws a NullReferenceException.
      CodeGenLanguage = language;
      if (language.IsCSharp) {
        CodeDomProvider = new CSharpCodeProvider();
      } else if (language.IsVB) {
        CodeDomProvider = new VBCodeProvider();
      }
      // These defaults give simple names such as String and _camelCase fields unless a caller
      // changes them after construction.
      FullyQualifySystemTypes = false;
      CamelCaseFields = true;
    }
    #endregion

/// <summary>
    /// Code generation language.
    /// </summary>
    public DotNetLanguage CodeGenLanguage {
      get;
      set;
    }

    /// <summary>
    /// Use fully qualified system type names. Setting this property to false will produce the simple type names sucj
    /// as String instead of System.String.
    /// </summary>
    /// <devdoc>
    ///   This is to avoid the introduction of extra name tokens when a member or type in the generated code
    ///   has the same name as a system type.
    /// </devdoc>
    public bool FullyQualifySystemTypes {
      get;
      set;
    }

    /// <summary>
    /// Use field names which conform to the ADO.NET Entity Data Model design guidance, i.e. if
    /// true, _camelCase if false, _PascalCase.  The default is true.
    /// </summary>
    /// <devdoc>
    ///   Use the CamelCase method to do this conversion if
    ///   needed in a particular situation.
    /// </devdoc>
    public bool CamelCaseFields {
      get;
      set;
    }

    /// <summary>
    /// The lowest level underlying language (system) specific code provider instance.
    /// </summary>
    public CodeDomProvider CodeDomProvider { get; set; }

    #region Code Gen methods

    /// <summary>
    /// Formats a string specifying the full dot-notation name of a given clr / edm type as expressed in the current language.
    /// </summary>
    /// <param name="typeUsage">TypeUsage that contains an edm type to be formatted.</param>
    /// <returns>Formatted name.</returns>
    /// <exception cref="ArgumentException">When an unsupported DataModel type is requested in a given language.</exception>
    public virtual string FmtTypeName(TypeUsage typeUsage) {
      // A null TypeUsage yields null instead of throwing, so callers must be ready for a null type
      // name.
      if (typeUsage == null)  {
        return null;
      }

      // Complex and entity types are emitted by their bare escaped name, without a namespace, so
      // they must resolve in the generated file's own scope.
      if (typeUsage.EdmType is ComplexType || typeUsage.EdmType is EntityType) {
        return FmtName(typeUsage.EdmType.Name);
      }

      if (typeUsage.EdmType is PrimitiveType) {
        var clrType = MetadataHelper.GetClrType(typeUsage);
        // NOTE: the following call must come before the next line, as it adds to the Namespace.Imports collection.
        // i.e. it must be evaluated ahead of time in case it modifies the return value of the next call
        var fullyQualifiedPrimitiveType = FmtPrimitiveTypeName(clrType);
        // Only CLR value types are wrapped in Nullable; a nullable string stays plain, because
        // reference types already accept null.
        if (clrType.IsValueType && MetadataHelper.IsNullable(typeUsage)) {
          return FmtGenericTypeName(typeof(Nullable<>), fullyQualifiedPrimitiveType);
        } else {
          return fullyQualifiedPrimitiveType;
        }
      }

      if (typeUsage.EdmType is CollectionType) {
        // Collections recurse on the element type, so a collection of Customer becomes
        // ICollection<Customer> in C# or ICollection(Of Customer) in VB.
        return FmtGenericTypeName(typeof(ICollection<>), FmtTypeName(((CollectionType)(typeUsage.EdmType)).TypeUsage));
      }

      // Enum types return null here; callers that need a name for an enum must use
      // FmtEnumTypeName.
      if (typeUsage.EdmType is EnumType) {
        // not implemented yet.
        return null;
      }

      // RowType, RefType -- not supported yet.
      throw new ArgumentException("Unknown type: " + typeUsage.EdmType.Name);
    }

    /// <summary>
    /// Formats a string specifying the full name of a given Enum EdmType.
    /// </summary>
    /// <param name="typeUsage">TypeUsage that contains an edm type to be formatted.</param>
    /// <param name="enumType">EnumType to format</param>
    public virtual string FmtEnumTypeName(TypeUsage typeUsage, EnumTypeWrapper enumType) {
      var extTypeName = enumType.ExternalTypeName;
      // An external type name takes precedence over the model name when one is set.
      var itemName = String.IsNullOrEmpty(extTypeName) ? enumType.Name : extTypeName;
      var fmtName = FmtName(itemName);
      if (MetadataHelper.IsNullable(typeUsage)) {
        return FmtGenericTypeName(typeof(Nullable<>), fmtName);
      } else {
        return fmtName;
      }

    }

    /// <summary>
    /// Formats a string based on a generic type, passing a list of generic argument type names, and the current
    /// language generic type specifiers.
    /// </summary>
    /// <example>
    /// If CodeGenLanguage is CSharp:
    ///   FmtGenericTypeName(typeof(ICollection&lt;&gt;), "Customer") will produce ICollection&lt;Customer&gt;.
    /// 
    /// If CodeGenLanguage is VB:
    ///   FmtGenericTypeName(typeof(ICollection&lt;&gt;), "Customer") will produce ICollection(Of Customer).
    /// </example>
    /// <param name="primitiveGenericType">Generic type defined without specialization args.</param>
    /// <param name="argTypeNames">List of argument type names.</param>
    /// <returns>Format string specifying a generic type with specializations.</returns>
    /// <devdoc>
    ///   Differs from above FmtGenericTypeName signature in that this one accepts a Type, while the other
    ///   is meant for working with strings.  This one uses CodeDom to produce the standard name, and then
    ///   removes the standard generic type indicators (i.e. `1) and replaces them with language specific ones.
    /// </devdoc>
    public virtual string FmtGenericTypeName(Type primitiveGenericType, params string[] argTypeNames) {
      // CodeDom renders open generics in language form, for example ICollection<T> or
      // ICollection(Of T), or with a backtick arity marker.
      var primitiveTypeName = FmtPrimitiveTypeName(primitiveGenericType);
      // '<', '(', and '`' represent the start of an 'indexer' in C#, VB, C#/VB respectively.
      var generalizedName=   primitiveTypeName.Split(new[] { '<', '(', '`' }).First();
      return FmtGenericTypeName(generalizedName, argTypeNames);
    }

    /// <summary>
    /// Formats a string based on a generic type indicator "`1" where 1 can be any number, passing a list of
    /// generic argument types, and the current language generic type specifiers.
    /// </summary>
    /// <example>
    /// If CodeGenLanguage is CSharp:
    ///   FmtGenericTypeName("IDictionary`2", "string", "Customer") will produce a format string: IDictionary&lt;string, Customer&gt;.
    /// 
    /// If CodeGenLanguage is VB:
    ///   FmtGenericTypeName("IDictionary`2", "string", "Customer") will produce a format string: IDictionary(Of string, Customer).
    /// </example>
    /// <param name="genericTypeName">Generic type name without specializations, and radix component e.g. IDictionary`2.</param>
    /// <param name="argTypeNames">List of argument type names.</param>
    /// <returns>Format string specifying a generic type with specializations.</returns>
    public virtual string FmtGenericTypeName(string genericTypeName, params string[] argTypeNames) {
      // Arguments are joined with ", ", so ("string", "Customer") becomes "string, Customer"
      // inside the brackets.
      var typeNameList = EnumerableFns.ToAggregateString(argTypeNames, ", ");
      // Every language that is not C# gets VB "(Of ...)" syntax. Any backtick arity suffix on
      // genericTypeName is kept, not removed.
      return CodeGenLanguage.IsCSharp
               ? genericTypeName + "<" + typeNameList + ">"
               : genericTypeName + "(Of " + typeNameList + ")";
    }

    /// <summary>
    /// Formats a string based on a generic method name, passing a list of generic argument types by their type name strings.
    /// </summary>
    /// <param name="genericMethodName">Generic method name without specializations, and radix component e.g. DoGenericStuff`2.</param>
    /// <param name="argTypeNames">List of argument type names.</param>
    /// <returns>Format string specifying a generic method with specializations.</returns>
    public virtual string FmtGenericMethodName(string genericMethodName, params string[] argTypeNames) {
      // Method generic arguments use the same bracket syntax as type arguments, so this call only
      // delegates.
      return FmtGenericTypeName(genericMethodName, argTypeNames);
    }

    /// <summary>
    /// Formats a literal Type object for a given TypeName.
    /// </summary>
    /// <param name="clrType">TypeName to format.</param>
    public virtual string FmtPrimitiveTypeName(Type clrType) {
      if (clrType == null) {
        return null;
      }
      string name;
      // In C# the fully qualified form adds global:: to the CLR FullName. FullName keeps backtick
      // arity and '+' for nested types, which the split in FmtGenericTypeName handles. VB uses the
      // CodeDom output in both branches.
      if (FullyQualifySystemTypes) {
        if (CodeGenLanguage.IsCSharp) {
          name = "global::" + clrType.FullName;
        } else {
          var ctr = new CodeTypeReference(clrType);
          name = CodeDomProvider.GetTypeOutput(ctr);
        }
      } else {
        var ctr = new CodeTypeReference(clrType);
        name = CodeDomProvider.GetTypeOutput(ctr);
      }
      return name;
    }
    #endregion

    #region Name Manip Methods

    /// <summary>
    /// Formats a member name appropriately, honoring language requirements.
    /// </summary>
    /// <param name="member">EdmMember to format.</param>
    public virtual string FmtName(EdmMember member) {
      if (member == null) {
        return null;
      }
      return FmtName(member.Name);
    }

    /// <summary>
    /// Formats a type name appropriately, honoring language requirements.
    /// </summary>
    /// <param name="type">EdmType to format</param>
    public virtual string FmtName(EdmType type) {
      if (type == null) {
        return null;
      }
      return FmtName(type.Name);
    }

    /// <summary>
    /// Formats a type name appropriately, honoring language requirements.
    /// </summary>
    /// <param name="function">EdmFunction to format</param>
    public virtual string FmtName(EdmFunction function) {
      if (function == null) {
        return null;
      }
      return FmtName(function.Name);
    }

    /// <summary>
    /// Formats a type name appropriately, honoring language requirements.
    /// </summary>
    /// <param name="container">EntityContainer to format.</param>
    public virtual string FmtName(EntityContainer container) {
      if (container == null) {
        return null;
      }
      return FmtName(container.Name);
    }

    /// <summary>
    /// Formats a type name appropriately, honoring language requirements.
    /// </summary>
    /// <param name="set">EntitySet to format.</param>
    public virtual string FmtName(EntitySet set) {
      if (set == null) {
        return null;
      }
      return FmtName(set.Name);
    }

    /// <summary>
    /// Formats a type name appropriately, honoring language requirements.
    /// </summary>
    /// <param name="type">StructuralType to format.</param>
    public virtual string FmtName(StructuralType type) {
      if (type == null) {
        return null;
      }
      return FmtName(type.Name);
    }

    /// <summary>
    /// Formats a type name appropriately, honoring language requirements.
    /// </summary>
    /// <param name="name">The name to format</param>
    /// <returns>The formatted name</returns>
    public virtual string FmtName(string name) {
      if (name == null)
        return null;
      // Names that are keywords come back escaped, for example @class in C# or [Class] in VB;
      // other names are returned unchanged.
      return CodeDomProvider.CreateEscapedIdentifier(name);
    }
    #endregion

    #region CodeDom methods
    /// <summary>
    /// Formats the type name of a given EdmProperty.
    /// </summary>
    /// <param name="property">EdmProperty to format.</param>
    public string FmtPropertyTypeName(EdmPropertyWrapper property) {
      // Each of these three helpers needs a non-null wrapper and a wrapped value; a null property,
      // parameter or function throws here, not in FmtTypeName.
      return FmtTypeName(property.Value.TypeUsage);
    }

    /// <summary>
    /// Formats the type name of a given EdmProperty.
    /// </summary>
    /// <param name="parameter">EdmProperty to format.</param>
    public string FmtParameterTypeName(FunctionParameterWrapper parameter) {
      return FmtTypeName(parameter.Value.TypeUsage);
    }

    /// <summary>
    /// Formats the type name of a given EdmProperty.
    /// </summary>
    /// <param name="function">EdmProperty to format.</param>
    public string FmtFunctionReturnTypeName(EdmFunctionWrapper function) {
      return FmtTypeName(function.Value.ReturnParameter.TypeUsage);
    }
    #endregion
    #endregion

    #region Protected methods

    /// <summary>
    /// Converts the specified &quot;identifier&quot; to a field name. This method is used to determine a
    /// field name (for a particular language) from a base name, which is usually the same as the property name.
    /// </summary>
    /// <param name="name">Identifier to convert to a field name.</param>
    /// <returns>A language specific field name based on an identifier.</returns>
    protected virtual string FmtFieldName(string name) {
      // The underscore prefix is added in both modes, so "FooBar" becomes "_fooBar" when
      // CamelCaseFields is true and "_FooBar" when it is false.
      return CamelCaseFields ? "_" + CamelCase(name) : "_" + name;
    }

    #endregion

    /// <summary>
    /// Converts the specified <i>identifier</i> to camel case.
    /// </summary>
    /// <example>
    /// The following table gives example input/output pairs for this method:
    ///
    /// <list type="table">
    ///     <listheader>
    ///       <term>identifier</term>
    ///       <term>returns</term>
    ///     </listheader>
    ///     <item>
    ///       <term><c>null</c></term>
    ///       <term><c>null</c></term>
    ///     </item>
    ///     <item>
    ///       <term>"foo"</term>
    ///       <term>"foo"</term>
    ///     </item>
    ///     <item>
    ///       <term>"foo123FooBar456"</term>
    ///       <term>"foo123FooBar456"</term>
    ///     </item>
    ///     <item>
    ///       <term>"FooBar"</term>
    ///       <term>"fooBar"</term>
    ///     </item>
    ///     <item>
    ///       <term>"HTTPFoo"</term>
    ///       <term>"hTTPFoo"</term>
    ///     </item>
    ///     <item>
    ///       <term>"Foo"</term>
    ///       <term>"foo"</term>
    ///     </item>
    ///     <item>
    ///       <term>'A'</term>
    ///       <term>"a"</term>
    ///     </item>    
    /// </list>
    /// </example>
    /// <exclude/>
    public string CamelCase(string identifier) {
      // Null and empty input are returned unchanged.
      if (string.IsNullOrEmpty(identifier)) {
        return identifier;
      }
      if (identifier.Length == 1) {
        return ((identifier[0]).ToString(CultureInfo.InvariantCulture)).ToLowerInvariant();
      }
      // Only the first character is lowered, using the invariant culture, so "HTTPFoo" becomes
      // "hTTPFoo" and the result does not depend on the current culture.
      return ((identifier[0]).ToString(CultureInfo.InvariantCulture)).ToLowerInvariant() +
             identifier.Substring(1);
    }

  }
  #endregion

}
