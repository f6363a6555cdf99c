/*
 * A result list limited to entity types that can convert itself into a RelatedEntityList over its
 * own items.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;
using System;
using FensaFen.Validation;
using System.Linq.Expressions;
using FensaFen.Util;
using System.ComponentModel.DataAnnotations;
using System.ServiceModel;

namespace FensaFen.EntityModel {
  public class DataSourceEntityList<T> : DataSourceResultList<T>, ICustomConvertible where T : Entity {
    public DataSourceEntityList() {
    }
    /// <summary>
    /// Each item is cast to T, so a non-entity item throws InvalidCastException while the list is
    /// filled.
    /// </summary>
    public DataSourceEntityList(IEnumerable enumerable) : base(enumerable.Cast<T>()) {
    }
    /// <summary>
    /// The requested type is ignored; every conversion yields a RelatedEntityList&lt;T&gt; built
    /// from this list.
    /// </summary>
    public object ConvertTo(Type t) {
      return new RelatedEntityList<T>(this);
    }
  }
}
