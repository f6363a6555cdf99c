using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Core.Metadata.Edm;
using System.Linq;
using System.Xml.Linq;

namespace FensaFen.EntityModel.Edm.Metadata {

	/// <summary>
	/// DeleteAction enum values.
	/// </summary>
	public class DeleteAction : FensaFen.Core.EnumClass {
		/// <summary>
		/// DeleteAction constructor.
		/// </summary>
		protected DeleteAction(string name) : base(name, name) {
		}

		/// <summary>
		/// Enumerates the current set of DeleteAction instances.
		/// </summary>
		/// <returns>Enumerable DeleteAction set.</returns>
		public static IEnumerable<DeleteAction> GetInstances() {
			return GetInstances<DeleteAction>();
		}

		/// <summary>
		/// ScopeDefinition.DeleteActionScope.Cascade enum value.
		/// </summary>
		public static DeleteAction Cascade = new DeleteAction("Cascade");

		/// <summary>
		/// ScopeDefinition.DeleteActionScope.Restrict enum value.
		/// </summary>
		public static DeleteAction Restrict = new DeleteAction("Restrict");

		/// <summary>
		/// ScopeDefinition.DeleteActionScope.None enum value.
		/// </summary>
		public static DeleteAction None = new DeleteAction("None");
	}

	/// <summary>
	/// EdmFunction metdadata wrapper class.
	/// </summary>
	public class EdmFunctionWrapper : BaseMetadataWrapper {

		/// <summary>
		/// EdmFunction constructor.
		/// </summary>
		/// <param name="parent">Parent instance.</param>
		/// <param name="function">EdmFunction instance to wrap.</param>
		public EdmFunctionWrapper(EntityContainerWrapper parent, EdmFunction function)
			: base(parent, function) {
		}

		/// <summary>
		/// EdmFunction Value property; wrapped instance cast to an EdmFunction.
		/// </summary>
		public EdmFunction Value {
			get { return (EdmFunction) WrappedItem; }
		}

		/// <summary>
		/// EdmFunction name.
		/// </summary>
		public string Name {
			get { return this.Value.Name; }
		}

		/// <summary>
		/// Accessibility scope for this method.
		/// </summary>
		public AccessType Accessibility {
			get { return MetadataHelper.GetMethodAccess(this.Value); }
		}

		/// <summary>
		/// EdmFunction return value is scalar type.
		/// </summary>
		public bool IsReturnTypeScalar {
			get {
				var returnType = this.Value.ReturnParameter.TypeUsage;
				// This is reference equality. GetElementType returns the same instance only when
				// the return type is not a collection, so true means a single value is returned.
				return returnType == MetadataHelper.GetElementType(returnType);
			}
		}
		private List<FunctionParameterWrapper> _parameters;

		/// <summary>
		/// EdmFunction return parameter.
		/// </summary>
		public FunctionParameterWrapper ReturnParameter {
			get { return new FunctionParameterWrapper(this, Value.ReturnParameter); }
		}

		/// <summary>
		/// Iterates the EdmFunction parameters.
		/// </summary>
		public IEnumerable<FunctionParameterWrapper> FunctionParameters {
			get {
				if (_parameters == null) {
					// The list is built once on first access and then reused. ReturnParameter, in
					// contrast, creates a new wrapper on every call.
					_parameters = Value.Parameters.Select(p => new FunctionParameterWrapper(this, p)).ToList();
				}
				return _parameters;
			}
		}
	}

	/// <summary>
	/// Helper methods for reading EF model metadata.
	/// </summary>
	public static class MetadataHelper {
		// Constants

		private const string
			GETTER_ACCESS = "http://schemas.microsoft.com/ado/2006/04/codegeneration:GetterAccess",
			SETTER_ACCESS = "http://schemas.microsoft.com/ado/2006/04/codegeneration:SetterAccess",
			TYPE_ACCESS = "http://schemas.microsoft.com/ado/2006/04/codegeneration:TypeAccess",
			METHOD_ACCESS = "http://schemas.microsoft.com/ado/2006/04/codegeneration:MethodAccess",
			STORE_GENERATED_PATTERN = "http://schemas.microsoft.com/ado/2009/02/edm/annotation:StoreGeneratedPattern";
		
		private const string
			ACCESS_PROTECTED = "Protected",
			ACCESS_INTERNAL = "Internal",
			ACCESS_PRIVATE = "Private";

		// Methods

		public static AccessType GetGetterAccess(MetadataItem item) {
			return GetAccessType(item, GETTER_ACCESS);
		}

		public static AccessType GetSetterAccess(MetadataItem item) {
			return GetAccessType(item, SETTER_ACCESS);
		}

		public static AccessType GetTypeAccess(MetadataItem item) {
			return GetAccessType(item, TYPE_ACCESS);
		}

		public static AccessType GetMethodAccess(MetadataItem item) {
			return GetAccessType(item, METHOD_ACCESS);
		}

		/// <summary>
		/// Matching is exact and case-sensitive. A missing annotation and an unrecognised value
		/// both give Public.
		/// </summary>
		private static AccessType GetAccessType(MetadataItem item, string name) {
			string value;
			// Return Public if metadata not present.
			if (TryGetStringMetadataPropertySetting(item, name, out value)) {
				if (value == ACCESS_PRIVATE) return AccessType.Private;
				if (value == ACCESS_INTERNAL) return AccessType.Internal;
				if (value == ACCESS_PROTECTED) return AccessType.Protected;
				return AccessType.Public;
			}
			return AccessType.Public;
		}

		public static bool IsPrimitiveType(EdmProperty property) {
			return property.TypeUsage.EdmType is PrimitiveType;
		}

		public static bool IsComplexType(EdmProperty property) {
			return property.TypeUsage.EdmType is ComplexType;
		}

		public static bool IsEnumType(EdmProperty property) {
			return property.TypeUsage.EdmType is EnumType;
		}

		public static bool IsRefType(EdmProperty property) {
			// Only Binary and String count as reference types. Complex, enum and other
			// non-primitive properties return false here, so IsValueType reports true for them.
			var primitiveType = property.TypeUsage.EdmType as PrimitiveType;
			if (primitiveType == null) return false;
			var kind = primitiveType.PrimitiveTypeKind;
			return (kind == PrimitiveTypeKind.Binary ||
					kind == PrimitiveTypeKind.String);
		}

		public static bool IsValueType(EdmProperty property) {
			return !IsRefType(property);
		}

		public static bool IsReadWriteAccessibleProperty(EdmMember member) {
			AccessType setter = MetadataHelper.GetSetterAccess(member);
			AccessType getter = MetadataHelper.GetGetterAccess(member);
			// Both accessors must be Public or Internal for the member to count as read-write
			// accessible.
			return (getter != AccessType.Private && getter != AccessType.Protected &&
					setter != AccessType.Private && setter != AccessType.Protected);
		}

		public static StoreGeneratedPattern GetStoreGeneratedPattern(EdmProperty item) {
			string value;
			StoreGeneratedPattern pattern;
			if (TryGetStringMetadataPropertySetting(item, STORE_GENERATED_PATTERN, out value)) {
				// The parse ignores case. Text that does not parse gives None, the same as a
				// missing annotation.
				if (Enum.TryParse(value, true, out pattern)) return pattern;
			}
			return StoreGeneratedPattern.None;
		}

		public static TypeUsage GetElementType(TypeUsage typeUsage) {
			if (typeUsage == null) return null;
			// This recurses through nested collections. For example, a collection of collections
			// of Int32 gives back the Int32 usage.
			if (typeUsage.EdmType is CollectionType) return GetElementType(((CollectionType)typeUsage.EdmType).TypeUsage);
			return typeUsage;
		}

		public static Type GetClrType(TypeUsage typeUsage) {
			// Non-primitive types such as complex, enum or entity types map to object.
			if (typeUsage.EdmType is PrimitiveType) {
				var primitiveType = (PrimitiveType)typeUsage.EdmType;
				return primitiveType.ClrEquivalentType;
			} else {
				return typeof(object);
			}
		}

		public static int? GetMaxLength(EdmProperty property) {
			Facet facet = null;
			if (property != null && property.TypeUsage.Facets.TryGetValue("MaxLength", true, out facet) &&
				facet != null) {
				// Unbounded maps to int.MaxValue so callers can compare it with numbers. The
				// result is null when the facet or its value is absent.
				if (facet.IsUnbounded) return int.MaxValue;
				if (facet.Value != null) return (int)facet.Value;
			}
			return null;
		}

		public static ConcurrencyMode GetConcurrencyMode(EdmProperty property) {
			Facet facet = null;
			if (property != null && property.TypeUsage.Facets.TryGetValue("ConcurrencyMode", true, out facet) &&
				facet != null) {

				var value = facet.Value;

				// The facet value is matched by text against instance names. A value that matches
				// nothing falls back to None.
				var mode = ConcurrencyMode.GetInstances().FirstOrDefault(cm => cm.Name == value.ToString());
				if (mode != null) return mode;
			}
			return ConcurrencyMode.None;
		}

		public static bool IsNullable(EdmProperty property) {
			return (property != null) && IsNullable(property.TypeUsage);
		}

		public static bool IsNullable(TypeUsage typeUsage) {
			Facet facet = null;
			// A missing Nullable facet counts as not nullable.
			return (typeUsage != null) && typeUsage.Facets.TryGetValue("Nullable", true, out facet) && (bool)facet.Value;
		}

		public static bool IsPartOfKey(EdmProperty property) {
			return (property != null) &&
					(property.DeclaringType.BuiltInTypeKind == BuiltInTypeKind.EntityType) &&
					((EntityType)property.DeclaringType).KeyMembers.Contains(property);
		}

		internal static T TryGetValueForMetadataProperty<T>(MetadataItem item, string propertyName) {
			MetadataProperty prop;
			// An absent property gives default(T). A value of another type makes the cast throw.
			return item.MetadataProperties.TryGetValue(propertyName, true, out prop) ? (T)prop.Value : default(T);
		}

		public static bool IsCanonicalFunction(EdmFunction function) {
			// Only the "Edm" namespace counts as canonical; every other function is treated as a
			// store function.
			return function.NamespaceName == "Edm";
		}

		public static bool IsStoreFunction(EdmFunction function) {
			return !IsCanonicalFunction(function);
		}

		internal static ParameterDirection ParameterModeToParameterDirection(ParameterMode mode) {
			switch (mode) {
				case ParameterMode.In: return ParameterDirection.Input;
				case ParameterMode.InOut: return ParameterDirection.InputOutput;
				case ParameterMode.Out: return ParameterDirection.Output;
				case ParameterMode.ReturnValue: return ParameterDirection.ReturnValue;
				default:
					// Any mode outside the four known values throws.
					throw new Exception("unrecognized mode " + mode);
			}
		}

		public static NavigationProperty Inverse(NavigationProperty navProperty) {
			if (navProperty == null) return null;
			var type = navProperty.ToEndMember.GetEntityType();
			// The reference checks drop navProperty itself, which matters when both ends of a
			// relationship sit on the same type. The result is null when the other end has no
			// navigation property, and SingleOrDefault throws if more than one matches.
			return type.NavigationProperties.SingleOrDefault(n => (object.ReferenceEquals(n.RelationshipType, navProperty.RelationshipType) &&
					!object.ReferenceEquals(n, navProperty)));
		}

		public static bool IsSubtypeOf(EdmType firstType, EdmType secondType) {
			if (secondType == null) return false;
			// The walk starts at the base type, so a type is never its own subtype. A null
			// secondType gives false before the loop runs.
			for (var bt = firstType.BaseType; bt != null; bt = bt.BaseType) {
				if (bt == secondType) return true;
			}
			return false;
		}

		public static IEnumerable<EntityType> GetSubtypesOf(EntityType type, ItemCollection itemCollection, bool includeAbstractTypes) {
			if (type != null) {
				foreach (var item in itemCollection.GetItems<EntityType>()) {
					// The type itself is skipped, so only strict subtypes are yielded. Abstract
					// ones are yielded only when includeAbstractTypes is true.
					if (type.Equals(item)) continue;
					if (IsSubtypeOf(item, type)) {
						if (includeAbstractTypes || !item.Abstract) yield return item;
					}
				}
			}
		}

		public static bool TryGetStringMetadataPropertySetting(MetadataItem item, string propertyName, out string value) {
			value = null;
			var mp = item.MetadataProperties.FirstOrDefault(p => p.Name == propertyName);
			// Only the first property with this exact name is read, and its value must be a string
			// or the cast throws. The method returns false when the property is absent or its
			// value is null.
			if (mp != null) value = (string)mp.Value;
			return value != null;
		}

	}
	
	/// <summary>
	/// EntitySet metadata wrapper class.
	/// </summary>
	public class EntitySetWrapper : BaseMetadataWrapper {

		/// <summary>
		/// EntitySet constructor.
		/// </summary>
		/// <param name="parent">Parent instance.</param>
		/// <param name="entitySet">EntitySet instance to wrap.</param>
		public EntitySetWrapper(EntityContainerWrapper parent, EntitySet entitySet)
			: base(parent, entitySet) {
		}

		/// <summary>
		/// EntitySet Value property; wrapped instance cast to an EntitySet.
		/// </summary>
		public EntitySet Value {
			get { return (EntitySet) WrappedItem; }
		}

		/// <summary>
		/// Fully qualified model name.
		/// </summary>
		public string ContainerQualifiedName {
			// Parent must be an EntityContainerWrapper or the cast throws. For example, container
			// "Ctx" and set "Orders" give "Ctx.Orders".
			get { return ((EntityContainerWrapper)Parent).Name + "." + this.Name; }
		}

		/// <summary>
		/// EntitySet name.
		/// </summary>
		public string Name {
			get { return this.Value.Name; }
		}

		/// <summary>
		/// Overall accessibility of this element, taking into account 
		/// both the getter and setter accessibility.
		/// </summary>
		public AccessType Accessibility {
			// The less restrictive of the getter and setter access is reported for the set as a
			// whole.
			get { return AccessType.GetLeastRestrictive(this.AccessibilityForGet, this.AccessibilityForSet); }
		}

		/// <summary>
		/// EntitySet accessibility getter.
		/// </summary>
		public AccessType AccessibilityForGet {
			get { return MetadataHelper.GetGetterAccess(this.Value); }
		}

		/// <summary>
		/// EntitySet accessibility setter.
		/// </summary>
		public AccessType AccessibilityForSet {
			get { return MetadataHelper.GetSetterAccess(this.Value); }
		}

		/// <summary>
		/// EntityType accessor.
		/// </summary>
		public EntityType EntityType {
			get { return Value.ElementType; }
		}
	}

	/// <summary>
	/// EDMX metadata wrapper class.
	/// </summary>
	public class EdmxWrapper : BaseMetadataWrapper {
		/// <summary>
		/// ADO.NET EF Provider error code for missing backing store in EDMX error.
		/// </summary>
		public const int NoBackingStoreErrorId = 2062;

		/// <summary>
		/// Load the named EDMX file.
		/// </summary>
		/// <param name="edmxFileName">File to load.</param>
		/// <param name="errors">Errors encountered during load.</param>
		/// <returns>EdmxWrapper representing the loaded file.</returns>
		public static EdmxWrapper LoadFrom(string edmxFileName, out IEnumerable<CompilerError> errors) {
			var loader = new MetadataLoader();
			MetadataWorkspace workspace;
			// A failed load is fatal only when no workspace came back; a workspace loaded with
			// errors still goes on, and those errors reach the caller through the out parameter.
			if (!loader.TryLoadAllMetadata(edmxFileName, out workspace)) {
				if (workspace == null) {
					errors = loader.Errors;
					ThrowException(edmxFileName, errors);
				}
			}

			errors = loader.Errors;
			var edmx = new EdmxWrapper(workspace);
			// A model without an entity container throws, with the loader errors added to the
			// message.
			if (edmx.Csdl.EntityContainer.Value == null) ThrowException(edmxFileName, errors);
			edmx.FullFileName = edmxFileName;
			// The licence check runs only after a successful load, so a model over the limit
			// throws a licence exception instead of returning a wrapper.
			CheckLicenseKey(edmx);

			if (edmx == null) ThrowException(edmxFileName, errors);
			return edmx;
		}

		/// <summary>
		/// Check to see whether the FK's are included in the model.
		/// </summary>
		public static bool AreForeignKeysIncludedInModel(System.Xml.Linq.XDocument edmxDoc) {
			// A missing element or attribute causes a null dereference, and the catch turns that
			// into false. The final comparison ignores case because the value is upper-cased
			// first.
			try {
				var xe = edmxDoc.Elements().FirstOrDefault();
				var ns = xe.Name.Namespace;
				var result = xe.Elements(ns + "Designer")
							.Elements(ns+"Options")
							.Elements(ns+"DesignerInfoPropertySet")
							.Elements().FirstOrDefault(ele => ele.Attribute("Name").Value == "IncludeForeignKeysInModel");
				var s = result.Attribute("Value").Value.ToUpper();
				return (s == "TRUE");
			} catch {
				return false;
			}
		}

		#region Private methods

		private static void CheckLicenseKey(EdmxWrapper edmx) {
			var entityTypeCount = edmx.Csdl.EntityTypes.Count();
			var authHelper = FensaFen.Core.AuthHelper.Instance;

			// If this is a DevForce Express edmx, is the entity type count legal for it?
			if (authHelper.IsAuthorizedFor(FensaFen.Core.AuthorizationRight.Express) &&
				entityTypeCount > 10) {

				var msg = "This is an 'Express' version of FensaFen DevForce and is limited \n"
						+ "to building domain models with no more than "
						+ 10 + " entity types.";
				throw new FensaFen.Core.FensaFenLicenseException(msg);
			}
		}

		/// <summary>
		/// EdmxWrapper constructor.
		/// </summary>
		/// <param name="metadataWorkSpace">EF model workspace.</param>
		internal EdmxWrapper(MetadataWorkspace metadataWorkSpace) : base(null, metadataWorkSpace) {
		}

		/// <summary>
		/// Get the underlying MetadataWorkspace instance.
		/// </summary>
		public MetadataWorkspace MetadataWorkspace {
			get { return (MetadataWorkspace)WrappedItem; }
		}

		private CsdlWrapper _csdl;
		/// <summary>
		/// Get the model's conceptual schema.
		/// </summary>
		public override CsdlWrapper Csdl {
			get {
				if (_csdl == null) {
					// The conceptual item collection is wrapped once and cached for later calls.
					var itemCollection = (EdmItemCollection)MetadataWorkspace.GetItemCollection(DataSpace.CSpace);
					_csdl = new CsdlWrapper(this, itemCollection);
				}
				return _csdl;
			}
		}

		private EdmxMappingService _mappingService;
		/// <summary>
		/// Get an EDMX mappings service instance.
		/// </summary>
		public EdmxMappingService MappingService {
			get {
				if (_mappingService == null) {
					// The file is read on first access, using FullFileName, so this works only
					// after LoadFrom has set it. Line info is kept so mapping elements can be
					// traced to their place in the file.
					var xelem = System.Xml.Linq.XElement.Load(this.FullFileName, System.Xml.Linq.LoadOptions.SetBaseUri | System.Xml.Linq.LoadOptions.SetLineInfo);
					_mappingService = new EdmxMappingService(xelem);
				}
				return _mappingService;
			}
		}

		/// <summary>
		/// Raise exceptions on failed model load.
		/// </summary>
		/// <param name="edmxFileName">Model filename.</param>
		/// <param name="errors">Errors encountered during load.</param>
		private static void ThrowException(string edmxFileName, IEnumerable<CompilerError> errors) {
			var message = "Unable to load MetadataWorkspace from file: " + edmxFileName +
					"\n\nThis may be due to validation errors encountered during the load; Please check for EDMX validation errors.\n";
			// Errors with no text still add an empty line to the message.
			if (errors != null && errors.Any())
				message += "\n\n" + FensaFen.Core.EnumerableFns.ToAggregateString(errors.Select(e => String.IsNullOrEmpty(e.ErrorText) ? "" : e.ErrorText), "\n");
			throw new Exception(message);
		}

		/// <summary>
		/// Get the model filename.
		/// </summary>
		public string FullFileName { get; private set; }

		#endregion
	}
}
