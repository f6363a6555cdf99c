using System;


namespace FensaFen.Persistence.Rdb {

  ///<summary>Obsolete. Use <see cref="EntityColumn"/></summary>
  [System.Obsolete("Use EntityColumn")]
  public class RdbColumn : EntityColumn {

    ///<exclude/>
    public RdbColumn(Type pEntityType, string pColumnName, Type pDataType, bool pIsNullable) :
      base (pEntityType, pColumnName, pDataType, pIsNullable) { }

    ///<exclude/>
    public RdbColumn(Type pEntityType, string pColumnName, Type pDataType, bool pIsNullable,
      bool pIsPrimaryKeyColumn, bool pIsAutoIncrementing, DataSourceAccessType pSourceAccessType) :
      base(pEntityType,pColumnName,pDataType,pIsNullable,pIsPrimaryKeyColumn,
      pIsAutoIncrementing,pSourceAccessType) { }
  }
}
