/*
 * Carries a query, its finder and interim results, all settable.
 */
namespace FensaFen.EntityModel {
  internal interface IEntityQueriedEventArgs {
    IEntityFinder Finder { get; set; }
    DataQueryResultCollection InterimResults { get; set; }
    IEntityQuery UntypedEntityQuery { get; set; }
  }
}
