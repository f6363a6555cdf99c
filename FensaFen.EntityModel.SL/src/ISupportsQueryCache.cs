/*
 * Lets an object report and record its membership in a given QueryCache.
 */
using System;

namespace FensaFen.EntityModel {
  public interface ISupportsQueryCache {
    Boolean InQueryCache(QueryCache pQueryCache);
    void AddToQueryCache(QueryCache pQueryCache);

  }
}
