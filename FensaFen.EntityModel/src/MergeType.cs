/*
 * ResultFromServer aliases MergeFromQuery (both 0); MergeFromImport is 1.
 */
namespace FensaFen.EntityModel {
  internal enum MergeType { MergeFromQuery, MergeFromImport, ResultFromServer = MergeFromQuery }
}
