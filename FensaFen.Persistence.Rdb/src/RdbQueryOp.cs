namespace FensaFen.Persistence.Rdb {

  ///<summary>Obsolete. Use <see cref="EntityQueryOp"/></summary>
  public class RdbQueryOp : EntityQueryOp {
    ///<exclude/>
    protected RdbQueryOp(string pDisplayName, string pOperator, EntityQueryOpType pEntityQueryOpType) :
      base(pDisplayName, pOperator, pEntityQueryOpType) { }
  }
}
