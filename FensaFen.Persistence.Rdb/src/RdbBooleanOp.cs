namespace FensaFen.Persistence.Rdb {

  ///<summary>Obsolete. Use <see cref="EntityBooleanOp"/></summary>
  [System.Obsolete("Use EntityBooleanOp")]
  public class RdbBooleanOp : EntityBooleanOp {
    ///<exclude/>
    protected RdbBooleanOp(string pValue) : base (pValue) { }
  }
}
