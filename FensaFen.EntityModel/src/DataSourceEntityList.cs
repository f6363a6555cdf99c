/*
 * Holds entity results taken from a non-generic sequence and converts into a RelatedEntityList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace FensaFen.EntityModel {
  public class DataSourceEntityList<T> : DataSourceResultList<T>, FensaFen.Core.ICustomConvertible where T : class, IEntity {

    public DataSourceEntityList() { }
    public DataSourceEntityList(IEnumerable enumerable) : base(enumerable.Cast<T>()) { }
    #region ICustomConvertible Members

    /// <summary>
    /// The requested type t is never consulted, so every conversion returns a RelatedEntityList
    /// built from this list.
    /// </summary>
    public object ConvertTo(Type t) {
      return new RelatedEntityList<T>((System.Collections.IEnumerable)this);
    }

    #endregion
  }
}
