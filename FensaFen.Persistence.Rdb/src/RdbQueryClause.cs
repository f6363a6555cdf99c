using System;

namespace FensaFen.Persistence.Rdb {

  ///<summary>Obsolete. Use <see cref="EntityQueryClause"/></summary>
  [System.Obsolete("Use EntityQueryClause")]
  public class RdbQueryClause : EntityQueryClause {

    ///<exclude/>
    public RdbQueryClause (EntityColumn pEntityColumn, EntityQueryOp pOperator, Object pValue) :
      base(pEntityColumn,pOperator,pValue){}

    ///<exclude/>
    public RdbQueryClause (string pColumnName, EntityQueryOp pOperator, Object pValue) :
      base(pColumnName,pOperator,pValue){}
  }
}
