/*
 * Carries a NavigationEntityProperty through data contract serialization as plain members. When
 * serializing, an instance wraps an existing property and each getter reads from it, with types
 * sent as type wrappers. When deserializing, the serializer calls the setters, which store values
 * only in backing fields. ToNavigationEntityProperty then builds a scalar or list navigation
 * property from those fields, closing the generic type over the entity and data types, and caches
 * it.
 */
using System;
using System.Runtime.Serialization;
using FensaFen.Core;
using FensaFen.Core.Serialization;
using FensaFen.EntityModel.Query;
using FensaFen.Linq;
using FensaFen.Linq.EntityModel;

namespace FensaFen.EntityModel
{
	[DataContract]
	public class NavigationEntityPropertySurrogate
	{
		/// <summary>
		/// Set by the constructor on the sending side, or by the first ToNavigationEntityProperty
		/// call on the receiving side; every getter dereferences it.
		/// </summary>
		private NavigationEntityProperty _originalValue;

		internal NavigationEntityPropertySurrogate(NavigationEntityProperty property)
		{
			_originalValue = property;
		}

		internal NavigationEntityProperty ToNavigationEntityProperty()
		{
			// Once built, the cached instance is returned, so setter calls made after the first
			// conversion do not change it.
			if (_originalValue == null)
			{
				if (_isScalar)
				{
					_originalValue = (NavigationEntityProperty)TypeFns.ConstructGenericInstance(typeof(NavigationScalarEntityProperty<,>), new Type[] { _entityType, _dataType }, new object[] { _name, _isNullable, _unqualifiedRelationName, _queryDirection, false });
				}
				else
				{
					// Only the list variant takes the read-only-collection flag; the final false
					// argument is passed in both cases.
					_originalValue = (NavigationEntityProperty)TypeFns.ConstructGenericInstance(typeof(NavigationListEntityProperty<,>), new Type[] { _entityType, _dataType }, new object[] { _name, _isNullable, _unqualifiedRelationName, _queryDirection, _isCollectionReadOnly, false });
				}
			}
			return _originalValue;
		}

		/// <summary>
		/// Getters and setters use different storage, so a value set on an instance is not what its
		/// getter returns.
		/// </summary>
		[DataMember]
		public bool IsScalar
		{
			get
			{
				return _originalValue.IsScalar;
			}
			set
			{
				_isScalar = value;
			}
		}

		private bool _isScalar;

		[DataMember]
		public ITypeWrapper EntityTypeWrapper
		{
			get
			{
				return _originalValue.EntityType.CreateTypeWrapper();
			}
			set
			{
				// Only the unwrapped Type is kept, as in DataTypeWrapper.
				_entityType = value.Type;
			}
		}

		private Type _entityType;

		[DataMember]
		public string Name
		{
			get
			{
				return _originalValue.Name;
			}
			set
			{
				_name = value;
			}
		}

		private string _name;

		[DataMember]
		public ITypeWrapper DataTypeWrapper
		{
			get
			{
				return _originalValue.DataType.CreateTypeWrapper();
			}
			set
			{
				_dataType = value.Type;
			}
		}

		private Type _dataType;

		[DataMember]
		public bool IsNullable
		{
			get
			{
				return _originalValue.IsNullable;
			}
			set
			{
				_isNullable = value;
			}
		}

		private bool _isNullable;

		[DataMember]
		public string UnqualifiedRelationName
		{
			get
			{
				return _originalValue.UnqualifiedRelationName;
			}
			set
			{
				_unqualifiedRelationName = value;
			}
		}

		private string _unqualifiedRelationName;

		[DataMember]
		public QueryDirection QueryDirection
		{
			get
			{
				return _originalValue.QueryDirection;
			}
			set
			{
				_queryDirection = value;
			}
		}

		private QueryDirection _queryDirection;

		[DataMember]
		public bool IsCollectionReadOnly
		{
			get
			{
				return _originalValue.IsCollectionReadOnly;
			}
			set
			{
				_isCollectionReadOnly = value;
			}
		}

		private bool _isCollectionReadOnly;
	}
}
