/*
 * Checks that every object a query returned has a type the caller may query, using a predicate it
 * is given. If any type fails, it throws an EntityServerException that lists those types by full
 * name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FensaFen.Core;
using FensaFen.Validation;
using System.ComponentModel.Composition.Primitives;
using System.ComponentModel.Composition;

namespace FensaFen.EntityModel.Server {
  internal class QueryResultAuthenticator {
    private IEnumerable<Object> _queriedEntities;
    private Func<Type,bool> _canQueryTypeFunc;

    public QueryResultAuthenticator(IEnumerable<Object> queriedEntities, Func<Type,bool> canQueryTypeFunc) {
      _queriedEntities = queriedEntities;
      _canQueryTypeFunc = canQueryTypeFunc;
    }

    public void Process(){
      // Each distinct runtime type is tested only once, however many objects of that type were
      // returned.
      var types = _queriedEntities.Select(e=>e.GetType()).Distinct();
      var unauthorizedTypes = types.Where(t=>!_canQueryTypeFunc(t));
      // Where is lazy, so both Any and the Select below run the predicate again on the failing
      // types.
      if (unauthorizedTypes.Any()){
         var typesString = unauthorizedTypes.Select(t=>t.FullName).ToAggregateString("\n");
         var msg = @"The following types have not been authorized as queryable types If you want to save these types then mark them with the [ClientCanQuery] attribute:
" + typesString ;
          throw new EntityServerException(msg, null, PersistenceOperation.Save, PersistenceFailure.Authorization);
      }
    }
  }
}
